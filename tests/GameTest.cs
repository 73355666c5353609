using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Elderfalls.Shared;
using Godot;
using Godot.Host;
using JuegoMmo;

namespace Elderfalls.Tests;

/// <summary>El juego como lo arranca el anfitrión: escenas, fotogramas paso a paso y la entrada estándar, sin esperar en tiempo real.
/// Cada prueba tiene su propia carpeta user:// y falla si un fotograma lanzó una excepción que no comprueba.</summary>
public abstract class GameTest : IDisposable
{
    protected readonly List<Exception> Errors = new();
    /// <summary>
    /// Keeps the handler in effect before this test so that Dispose can put it back; the
    /// constructor swaps in Errors.Add.
    /// </summary>
    private readonly Action<Exception> _handler = Runtime.ErrorHandler;
    protected SceneTree Tree;

    protected GameTest() => Runtime.ErrorHandler = Errors.Add;

    public void Dispose()
    {
        // The tree is finished before the handler is restored, so errors thrown while shutting
        // down still land in Errors. The folder is deleted last, after anything written during
        // Finish.
        Tree?.Finish();
        Runtime.ErrorHandler = _handler;
        Directory.Delete(ProjectSettings.UserRoot, true);
    }

    /// <summary>Arranca con esos argumentos de usuario y su propia carpeta user://, como un juego recién abierto: lo que el
    /// juego guarda en estáticos vive lo que el proceso (sesión, servidor, ajustes leídos, grupo), y aquí el proceso es la prueba.</summary>
    protected SceneTree Start(params string[] args)
    {
        ProjectSettings.UserRoot = Directory.CreateTempSubdirectory("elderfalls-user-").FullName;
        // These statics outlive any one tree, and every test shares the process, so each Start
        // clears what an earlier test left.
        GameSession.Server = GameSession.LastError = GameSession.ServerMap = null;
        GameSession.Account = GameSession.ReconnectAttempts = 0;
        GameSession.Password = "";
        GameSession.PlayerName = "Norvaza";
        // Clears the settings already read, so they are read again from this test's user folder.
        typeof(Settings).GetField("_data", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        PartyInfo.Set(new PartyState([], 0, false, "", [], true));
        return Tree = Program.Start(args);
    }

    protected void Frames(int count)
    {
        // Each frame is a fixed 1/60 s step, not real time. Stepping stops once the game asks to
        // quit.
        for (int i = 0; i < count && !Tree.QuitRequested; i++) Program.Frame(Tree, 1.0 / 60);
    }

    /// <summary>Un clic (izquierdo o derecho; doble, del izquierdo, si se pide) en el centro de un control, por la ventana como el ratón del anfitrión.</summary>
    protected void Click(Control control, bool right = false, bool twice = false) => ClickAt(Centre(control), right, twice);

    /// <summary>Un clic en ese punto de la interfaz (sus coordenadas, sin la escala de la ventana).</summary>
    protected void ClickAt(Vector2 at, bool right = false, bool twice = false) => Run($"{(twice ? "dclick" : right ? "rclick" : "click")} {OnWindow(at)}");

    /// <summary>Arrastra con el botón izquierdo desde el centro de un control hasta ese punto de la interfaz.</summary>
    protected void Drag(Control from, Vector2 to) => RunDrag($"drag {OnWindow(Centre(from))} {OnWindow(to)}");

    /// <summary>Un arrastre del anfitrión ("drag X1 Y1 X2 Y2", "mdrag …"), fotograma a fotograma hasta soltar el botón.</summary>
    protected void RunDrag(string command)
    {
        Run(command);
        while (Input.MouseButtons != 0) Frames(1);
    }

    /// <summary>El centro de un control en la interfaz, tal como está colocado ahora.</summary>
    protected static Vector2 Centre(Control control)
    {
        // Applies pending layout first; otherwise the rect could be the old placement.
        Control.FlushLayout();
        var rect = control.GetGlobalRect();
        return rect.Position + rect.Size / 2;
    }

    // Un punto de la interfaz en coordenadas de la ventana (la interfaz escalada por ContentScaleFactor), como las toma el anfitrión.
    private string OnWindow(Vector2 at)
    {
        // With ContentScaleFactor 2, the interface point (100, 50) is sent as "200 100".
        var point = at * Tree.Root.ContentScaleFactor;
        // Invariant culture keeps '.' as the decimal mark, so "12.5" is never written as "12,5",
        // which would break the space-separated numbers the host reads.
        return FormattableString.Invariant($"{point.X} {point.Y}");
    }

    /// <summary>Órdenes de la entrada estándar del anfitrión, un fotograma tras cada una; devuelve lo que imprimieron.</summary>
    protected string Run(params string[] commands)
    {
        var output = new StringWriter();
        foreach (var command in commands)
        {
            Commands.Run(Tree, command, output);
            // Runs one frame per command, so each command's effect is applied before the next one
            // runs.
            Frames(1);
        }
        return output.ToString();
    }
}
