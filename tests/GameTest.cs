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
    private readonly Action<Exception> _handler = Runtime.ErrorHandler;
    protected SceneTree Tree;

    protected GameTest() => Runtime.ErrorHandler = Errors.Add;

    public void Dispose()
    {
        Tree?.Finish();
        Runtime.ErrorHandler = _handler;
        Directory.Delete(ProjectSettings.UserRoot, true);
    }

    /// <summary>Arranca con esos argumentos de usuario y su propia carpeta user://, como un juego recién abierto: lo que el
    /// juego guarda en estáticos vive lo que el proceso (sesión, servidor, ajustes leídos, grupo), y aquí el proceso es la prueba.</summary>
    protected SceneTree Start(params string[] args)
    {
        ProjectSettings.UserRoot = Directory.CreateTempSubdirectory("elderfalls-user-").FullName;
        GameSession.Server = GameSession.LastError = GameSession.ServerMap = null;
        GameSession.Account = GameSession.ReconnectAttempts = 0;
        GameSession.Password = "";
        GameSession.PlayerName = "Norvaza";
        typeof(Settings).GetField("_data", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        PartyInfo.Set(new PartyState([], 0, false, "", [], true));
        return Tree = Program.Start(args);
    }

    protected void Frames(int count)
    {
        for (int i = 0; i < count && !Tree.QuitRequested; i++) Program.Frame(Tree, 1.0 / 60);
    }

    /// <summary>Un clic (izquierdo o derecho; doble si se pide) en el centro de un control, por la ventana como el ratón: mover, pulsar, soltar.</summary>
    protected void Click(Control control, bool right = false, bool twice = false) => ClickAt(Centre(control), right, twice);

    /// <summary>Un clic en ese punto de la interfaz (sus coordenadas, sin la escala de la ventana).</summary>
    protected void ClickAt(Vector2 at, bool right = false, bool twice = false)
    {
        var button = right ? MouseButton.Right : MouseButton.Left;
        Mouse(new InputEventMouseMotion(), at);
        for (int i = 0; i < (twice ? 2 : 1); i++)
        {
            Mouse(new InputEventMouseButton { ButtonIndex = button, Pressed = true, DoubleClick = i == 1 }, at);
            Mouse(new InputEventMouseButton { ButtonIndex = button }, at);
        }
        Frames(1);
    }

    /// <summary>Arrastra con el botón izquierdo desde el centro de un control hasta ese punto de la interfaz, en unos pasos.</summary>
    protected void Drag(Control from, Vector2 to)
    {
        var at = Centre(from);
        Mouse(new InputEventMouseMotion(), at);
        Mouse(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true }, at);
        Frames(1);
        for (int step = 1; step <= 4; step++)
            Mouse(new InputEventMouseMotion { ButtonMask = MouseButtonMask.Left, Relative = (to - at) / 4 * Tree.Root.ContentScaleFactor }, at + (to - at) * step / 4);
        Frames(1);
        Mouse(new InputEventMouseButton { ButtonIndex = MouseButton.Left }, to);
        Frames(1);
    }

    /// <summary>El centro de un control en la interfaz, tal como está colocado ahora.</summary>
    protected static Vector2 Centre(Control control)
    {
        Control.FlushLayout();
        var rect = control.GetGlobalRect();
        return rect.Position + rect.Size / 2;
    }

    // Un evento del ratón en ese punto, en coordenadas de la ventana (la interfaz escalada por ContentScaleFactor).
    private void Mouse(InputEventMouse e, Vector2 at)
    {
        e.Position = e.GlobalPosition = at * Tree.Root.ContentScaleFactor;
        Input.ParseInputEvent(e);
    }

    /// <summary>Órdenes de la entrada estándar del anfitrión, un fotograma tras cada una; devuelve lo que imprimieron.</summary>
    protected string Run(params string[] commands)
    {
        var output = new StringWriter();
        foreach (var command in commands)
        {
            Commands.Run(Tree, command, output);
            Frames(1);
        }
        return output.ToString();
    }
}
