using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Elderfalls.Server;
using Elderfalls.Shared;
using Godot;
using Godot.Host;
using JuegoMmo;
using JuegoMmo.Net;

namespace Elderfalls.Tests;

/// <summary>El juego en línea (cuenta, personajes, grupo, amigos, mensajes, --server=) con el cliente tal como lo
/// arranca el anfitrión, contra el servidor de prueba en 127.0.0.1; el segundo jugador habla el protocolo directamente.</summary>
[Collection("GameData")]
public sealed class OnlineTests : GameTest, IDisposable
{
    /// <summary>
    /// The menu shows this account number grouped by thousands, as "1 234 567"; the texts waited
    /// for below depend on that.
    /// </summary>
    private const long Number = 1234567;
    private const string Password = "secreto123";
    private const string Chat = "Escribe y pulsa Enter · Enter sin texto desactiva el chat para andar con WASD";

    /// <summary>
    /// This data folder belongs to the test's server. It is deleted recursively in Dispose, after
    /// that server is gone.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("elderfalls-server-").FullName;
    private readonly StandInServer _server;
    private readonly List<string> _posted = new();
    private readonly List<Peer> _peers = new();

    public OnlineTests()
    {
        // Every address below is built from _server.Port, never from the 0 passed here.
        _server = new StandInServer(0, _data);
        _server.Start();
        // _posted gathers log lines that a scene reload can wipe from the screen, such as the
        // reconnection notices checked later.
        GameLog.Posted += Collect;
    }

    void IDisposable.Dispose()
    {
        // The handler is removed first, so teardown messages don't land in _posted. The data
        // folder is deleted last, once nothing running uses it.
        GameLog.Posted -= Collect;
        // This is not recursion: the interface method is explicit, so this call reaches the
        // inherited Dispose.
        Dispose();
        foreach (var peer in _peers) peer.Dispose();
        _server.Dispose();
        Directory.Delete(_data, true);
    }

    private void Collect(string text, Color _) => _posted.Add(text);

    // ------------------------------------------------------------------ menú ---

    [Fact]
    public void CreateAnAccountThenACharacterAndPlay()
    {
        // First the last server is one that only listens: the short password must not reach it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Login(((IPEndPoint)listener.LocalEndpoint).Port);
        Run("press Crear cuenta", "type 1234567", "enter", "type corta", "enter", "type corta", "enter");
        Assert.Contains("La contraseña debe tener al menos 8 caracteres.", Texts());
        // Twenty frames with real sleeps give the client time to try a connection. A Pending of
        // false then means nothing was sent.
        for (int i = 0; i < 20; i++, Thread.Sleep(2)) Frames(1);
        Assert.False(listener.Pending());
        listener.Stop();

        // Then the stand-in, typed in the server field in place of the other.
        Run("key escape", "press Entrar al juego", $"type Servidor=127.0.0.1:{_server.Port}");
        Assert.Contains(Visible<LineEdit>(), e => e.Text == $"127.0.0.1:{_server.Port}");
        Run("press Crear cuenta", "type 1234567", "enter", $"type {Password}", "enter", $"type {Password}", "enter");
        // Account creation is answered over the network, so the test steps frames until the answer
        // shows.
        Until(() => Texts().Contains("Cuenta 1 234 567 creada. Ahora, tu personaje."));
        Run("type Lorca", "press Crear y jugar");
        var player = InGame();

        Assert.Equal("Lorca", player.DisplayName);
        // A new character appears on the map's start tile.
        Assert.Equal(new Vector2I(_server.Map.StartX, _server.Map.StartY), player.Tile);
        Assert.Equal(1, _server.PlayerCount);
        Assert.Equal($"127.0.0.1:{_server.Port}", GameSession.Server);
        Assert.Empty(Errors);
    }

    [Fact]
    public void LogInWithTheAccountNumberAndPickACharacter()
    {
        MakeAccount("Lorca", "Bruma");
        Login(_server.Port);
        Run($"type {Number}", "enter", "type equivocada", "enter");
        Until(() => Texts().Contains("Número de cuenta o contraseña incorrectos."));

        Run("key escape", "press Entrar al juego", $"type {Number}", "enter", $"type {Password}", "enter");
        Until(() => Texts().Contains("Cuenta 1 234 567"));
        // Each character row reads "nivel 1"; MakeAccount made both characters.
        var rows = Visible<Button>().Select(b => b.Text).Where(t => t.Contains("nivel 1")).ToList();
        Assert.Equal(2, rows.Count);
        Run($"press {rows.Single(t => t.StartsWith("Bruma"))}", "press Jugar");
        var player = InGame();

        Assert.Equal("Bruma", player.DisplayName);
        // Logging in by number stores the account in the settings as the last one used.
        Assert.Equal(Number, Settings.Current.LastAccount);
        Assert.Empty(Errors);
    }

    [Fact]
    public void EnterByNameAndAWrongPasswordSendsBackToTheMenuWithTheReason()
    {
        MakeAccount("Lorca");
        Login(_server.Port);
        Run("type Lorca", "enter", "type mala", "enter");
        Assert.Contains("Tu personaje · Lorca", Texts());
        Run("press Jugar");
        // The refusal only arrives after the attempt to enter, so this wait allows more frames
        // than the default.
        Until(() => Tree.CurrentScenePath == Scenes.MenuPath && Texts().Contains("Contraseña incorrecta."), 400);

        Frames(1); // the dialog takes the keyboard a frame later
        // The password field keeps what was typed: four backspaces, then the right one.
        Run("type Lorca", "enter", "key backspace", "key backspace", "key backspace", "key backspace", $"type {Password}", "enter", "press Jugar");
        var player = InGame();
        Assert.Equal("Lorca", player.DisplayName);
        // Entering by name leaves no account number in the session.
        Assert.Equal(0, GameSession.Account);
        Assert.Empty(Errors);
    }

    [Fact]
    public void AHomeServerAnswersTheLanProbeAndItsButtonLogsIn()
    {
        // The client probes port 7171 (broadcast, delivered to 127.0.0.1 by the stand-in): a home server there answers.
        using var home = new StandInServer(7171, Path.Combine(_data, "casa"));
        // Port 7171 is fixed. The GameData collection keeps these tests from running in parallel,
        // so only one server holds it at a time.
        home.Start();
        MakeAccount(home.Port, "Lorca");
        Start();
        Frames(1);
        Run("press Entrar al juego", "press Otro servidor…");
        Until(() => Visible<Button>().Any(b => b.Text == "En casa: Servidor de prueba · 0 jugadores"), delta: 1.0 / 600); // the search lasts 4 s of game: short frames give the answer real time
        // The field held the official server: the one found at home takes its place.
        Assert.Contains(Visible<LineEdit>(), e => e.Text == "127.0.0.1:7171");

        // With the account already typed, the home server's button logs in there.
        Run($"type {Number}", "enter", $"type {Password}", "press En casa: Servidor de prueba · 0 jugadores");
        Until(() => Texts().Contains("Cuenta 1 234 567"));
        Assert.Equal("127.0.0.1:7171", GameSession.Server);
        Assert.Empty(Errors);
    }

    [Fact]
    public void ANewAccountGoesToTheHomeServerPickedInTheList()
    {
        // The last server only listens; the home server on 7171 answers the probe. Its button, with no account typed yet,
        // sends nothing: the account made next is made there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var home = new StandInServer(7171, Path.Combine(_data, "casa"));
        home.Start();
        Login(((IPEndPoint)listener.LocalEndpoint).Port);
        Until(() => Visible<Button>().Any(b => b.Text == "En casa: Servidor de prueba · 0 jugadores"), delta: 1.0 / 600); // the search lasts 4 s of game: short frames give the answer real time
        Run("press En casa: Servidor de prueba · 0 jugadores");
        Assert.Contains("Escribe tu número de cuenta: de 6 a 10 cifras.", Texts());

        Run("press Crear cuenta", "type 1234567", "enter", $"type {Password}", "enter", $"type {Password}", "enter");
        Until(() => Texts().Contains("Cuenta 1 234 567 creada. Ahora, tu personaje."));
        // The listener still has no pending connection, so the account was created on the home
        // server alone.
        Assert.False(listener.Pending());
        listener.Stop();
        Assert.Equal("127.0.0.1:7171", GameSession.Server);
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheMenuOptionsAreSavedAndOpenTheEditor()
    {
        Start();
        Frames(1);
        Run("press Opciones", "press Pantalla completa (F11)");
        Assert.True(Settings.Current.Fullscreen);
        // The setting is written to ajustes.json as soon as it changes.
        Assert.Contains("\"Fullscreen\": true", File.ReadAllText(Path.Combine(ProjectSettings.UserRoot, "ajustes.json")));
        // The slider is the second child of the node that holds the "Música" label.
        var music = Tree.CurrentScene.FindChildren("*", "Label", true, false).Cast<Label>().First(l => l.Text == "Música").GetParent().GetChild(1) as HSlider;
        ClickAt(music.GetGlobalRect().Position + music.Size * new Vector2(0.25f, 0.5f)); // a click at a quarter of its length
        // The value is compared to three decimals, because a click lands on a pixel rather than an
        // exact quarter.
        Assert.Equal(0.25, Settings.Current.MusicVolume, 3);

        Run("press Editor de mapas");
        Frames(2);
        Assert.Equal(Scenes.EditorPath, Tree.CurrentScenePath);
        Assert.Empty(Errors);
    }

    [Fact]
    public void InformationThenEscapeThenQuit()
    {
        Start();
        Frames(1);
        // Opening the web only prints a line. Console output is captured to read it, and the
        // finally block restores it even if the press throws.
        var (stdout, printed) = (Console.Out, new StringWriter());
        Console.SetOut(printed);
        try { Run("press Información", "press Abrir la web"); }
        finally { Console.SetOut(stdout); }
        Assert.Contains("Elderfalls es un MMO de casillas en 3D", Texts());
        Assert.Contains("Abriendo en el navegador: https://elderfalls.example", printed.ToString()); // 11
        Run("key escape");
        Assert.DoesNotContain("Abrir la web", Texts());

        Run("press Salir");
        Assert.True(Tree.QuitRequested);
        Assert.Empty(Errors);
    }

    // --------------------------------------------------------- en el mundo ---

    [Fact]
    public void ServerArgumentStartTwoPlayersSeeEachOtherWalkAndTalkThenTheServerGoesAway()
    {
        MakeAccount("Lorca", "Bruma");
        var player = Online("Lorca");
        var bruma = Join("Bruma");
        // His id, read now, is what identifies his messages on her connection.
        int lorcaId = NetClient.Instance.MyId;
        // This waits until the remote player node exists, then returns it.
        var remote = Until(() => player.World.GetChildren().OfType<RemotePlayer>().FirstOrDefault(r => r.DisplayName == "Bruma"));

        // She steps; he sees her walk.
        var from = remote.Tile;
        // A westward step lowers X by one.
        bruma.Send(new MoveRequest((int)Elderfalls.Shared.Direction.West, 1));
        Until(() => remote.Tile == from + new Vector2I(-1, 0));
        // He walks north (a click above him); she sees him walk.
        int y = player.Tile.Y;
        Run("click 640 220"); // above him, below the tutorial guide
        // North lowers Y, since south is +Y.
        Expect<PlayerState>(bruma, s => s.Id == lorcaId && s.Y < y);

        // They talk.
        Run($"type {Chat}=hola, Bruma", "enter");
        Expect<ChatMessage>(bruma, m => m.Id == lorcaId && m.Text == "hola, Bruma");
        bruma.Send(new ChatMessage(0, "hola, Lorca"));
        Until(() => HudLog().Contains("Bruma: hola, Lorca"));

        // The server goes away: the client reconnects (a scene reload each time) up to 15 times, then the menu with
        // the reason. The first 13 attempts are taken as made, each going as the last two do.
        GameSession.ReconnectAttempts = 13;
        _server.Dispose();
        // This is read from _posted because each reconnection reloads the scene and clears what
        // was on screen.
        Until(() => _posted.Contains("Conexión perdida. Reconectando… (intento 14)"));
        // 200 quarter-second frames give 50 s of game time, plus Until's ten real seconds.
        Until(() => Tree.CurrentScenePath == Scenes.MenuPath, 200, delta: 0.25); // attempts seconds apart: quarter-second frames
        Assert.Contains("Conexión perdida. Reconectando… (intento 15)", _posted);
        Frames(2);
        Assert.Contains("No se pudo conectar con el servidor", Texts());
        Assert.Empty(Errors);
    }

    [Fact]
    public void LoggingOutInTheProtectionZoneGoesBackToTheMenuAndStaysThere()
    {
        // The server answers the logout with LogoutState(0) and closes: the client leaves, and doesn't reconnect.
        MakeAccount("Lorca");
        Login(_server.Port);
        Run($"type {Number}", "enter", $"type {Password}", "enter");
        Until(() => Texts().Contains("Cuenta 1 234 567"));
        Click(Visible<Button>().Single(b => b.Text.StartsWith("Lorca")), twice: true); // 5: el doble clic (dclick) en su fila entra
        InGame();
        Run("key ctrl+comma", "press Desconectar");
        Until(() => Tree.CurrentScenePath == Scenes.MenuPath);
        // 150 frames at 1/60 s each come to 2.5 s of game time.
        Frames(150); // past the first reconnection's wait

        Assert.Equal(Scenes.MenuPath, Tree.CurrentScenePath);
        Assert.DoesNotContain(_posted, t => t.StartsWith("Conexión perdida"));
        Assert.Empty(Errors);
    }

    [Fact]
    public void APartyInviteIsJoinedAndItsChatGoesBothWays()
    {
        MakeAccount("Lorca", "Bruma");
        Online("Lorca");
        var bruma = Join("Bruma");
        bruma.Send(new PartyRequest("invite", "Lorca"));
        Until(() => Texts().Contains("Bruma te invita a su grupo"));

        Run("press Unirse");
        // Two members means she and he are both in the party.
        Expect<PartyState>(bruma, s => s.Members.Length == 2);
        Until(() => PartyInfo.InParty);
        Assert.Contains("Salir del grupo", Texts());
        Run("key ctrl+g");                                     // he closes the panel; her step brings a routine update
        // This keeps the state object as shown. Waiting for a different one proves that an update
        // arrived and the closed panel stayed closed.
        var shown = PartyInfo.State;
        bruma.Send(new MoveRequest((int)Elderfalls.Shared.Direction.East, 1));
        Until(() => PartyInfo.State != shown);
        Assert.DoesNotContain("Salir del grupo", Texts());
        Run("key ctrl+g");

        // Her words open the [Grupo] tab; he answers there.
        bruma.Send(new PartyChat("", "¿vamos a por ratas?"));
        Until(() => HudLog().Contains("Bruma: ¿vamos a por ratas?"));
        var tabs = Tree.CurrentScene.GetNode<Node>("Hud").FindChildren("*", "TabBar", true, false).Cast<TabBar>().Single();
        tabs.CurrentTab = tabs.Titles.ToList().FindIndex(t => t.StartsWith(Hud.PartyTab)); // a click on the tab (the stand-in's tab bar takes none)
        Run($"type {Chat}=vamos", "enter");
        Expect<PartyChat>(bruma, c => c.From == "Lorca" && c.Text == "vamos");

        Run("press Salir del grupo");
        // When he leaves, she is sent a party with no members.
        Expect<PartyState>(bruma, s => s.Members.Length == 0);
        Until(() => !PartyInfo.InParty);
        Assert.Empty(Errors);
    }

    [Fact]
    public void AFriendShowsOnlineAndPrivateMessagesGoBothWays()
    {
        MakeAccount("Lorca", "Bruma");
        Online("Lorca");
        var bruma = Join("Bruma");
        Run("key ctrl+o", "type Añadir amigo (nombre + Enter)=Bruma", "enter");
        Until(() => Visible<Button>().Any(b => b.Text == "● Bruma"));
        // The friend list is kept in the settings.
        Assert.Equal(["Bruma"], Settings.Current.Friends);

        Frames(10); // the window takes its place
        // A right click opens the friend's popup menu, which Pick then uses.
        Click(Visible<Button>().Single(b => b.Text == "● Bruma"), right: true);
        Pick("Mensaje privado");
        Run($"type {Chat}=¿estás?", "enter");
        Expect<PrivateMessage>(bruma, m => m.From == "Lorca" && m.Text == "¿estás?");
        bruma.Send(new PrivateMessage("Lorca", "", "aquí estoy"));
        Until(() => HudLog().Contains("Bruma: aquí estoy"));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------- ayudas ---

    /// <summary>The menu's login dialog, its server the last one used: one on 127.0.0.1, shown in its field.</summary>
    private void Login(int port)
    {
        Start();
        // This is set after Start and before the first frame, so the login dialog's server field
        // shows this address.
        Settings.Current.LastServer = $"127.0.0.1:{port}";
        Frames(1);
        Run("press Entrar al juego");
        Assert.Contains(Visible<LineEdit>(), e => e.Text == $"127.0.0.1:{port}");
    }

    /// <summary>Straight into the world with --server=, as that account's character.</summary>
    private Player Online(string name)
    {
        Start($"--server=127.0.0.1:{_server.Port}", $"--account={Number}", $"--name={name}", $"--password={Password}");
        return InGame();
    }

    private Player InGame()
    {
        // MyId above 0 means the server has assigned an id. The ?. is there because NetClient may
        // not exist yet in the first frames.
        Until(() => Tree.CurrentScenePath == Scenes.MainPath && NetClient.Instance?.MyId > 0);
        return (Player)Tree.GetFirstNodeInGroup("player");
    }

    /// <summary>Steps frames until the condition holds (the network answers in real milliseconds): that many frames, and
    /// as many more as ten real seconds take, for a machine that is busy.</summary>
    private void Until(Func<bool> condition, int frames = 300, double delta = 1.0 / 60) => Until(() => condition() ? "" : null, frames, delta);

    private T Until<T>(Func<T> found, int frames = 300, double delta = 1.0 / 60) where T : class
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The loop stops only when the frame budget is spent and ten real seconds have passed, or
        // when a quit is requested. The default 300 frames at 1/60 s come to 5 s of game time.
        for (int i = 0; (i < frames || clock.Elapsed.TotalSeconds < 10) && !Tree.QuitRequested; i++)
        {
            // The condition is checked before stepping, so one that already holds costs no frame.
            if (found() is { } value) return value;
            Program.Frame(Tree, delta);
            // The sleep gives the server and network threads real time to answer between frames.
            Thread.Sleep(2);
        }
        // This is a last check after the final frame. On failure the message includes the whole
        // screen.
        return found() ?? throw new Xunit.Sdk.XunitException($"Not after {frames} frames. Screen:\n{Commands.Screen(Tree)}");
    }

    private List<T> Visible<T>() where T : Control =>
        Tree.Root.FindChildren("*", typeof(T).Name, true, false).Cast<T>().Where(c => c.IsVisibleInTree()).ToList();

    /// <summary>The visible texts, as the host's <c>screen</c> prints them.</summary>
    private string Texts() => Commands.Screen(Tree);

    private string HudLog() => string.Join("\n", Tree.CurrentScene.GetNode<Node>("Hud").FindChildren("*", "RichTextLabel", true, false)
        .Cast<RichTextLabel>().Select(r => Regex.Replace(r.Content, @"\[/?[a-z_]+(=[^\]]*)?\]", "")));

    /// <summary>The user picks that item of the shown popup menu.</summary>
    private void Pick(string item)
    {
        // This throws unless exactly one popup menu is visible.
        var menu = Tree.Root.FindChildren("*", "PopupMenu", true, false).Cast<PopupMenu>().Single(m => m.WindowVisible);
        menu.ActivateItem(menu.Items.ToList().FindIndex(i => i.Text == item));
        Frames(1);
    }

    private void MakeAccount(params string[] names) => MakeAccount(_server.Port, names);

    private static void MakeAccount(int port, params string[] names)
    {
        // A successful request is answered with a CharacterList. These requests go straight to the
        // server, without the game client.
        Assert.IsType<CharacterList>(Ask(port, new CreateAccount(Number, Password, 33, "", "")));
        foreach (string name in names)
            Assert.IsType<CharacterList>(Ask(port, new CreateCharacter(Number, Password, name, 1, 0, 0, 33, "", "")));
    }

    /// <summary>
    /// The request blocks until the server answers.
    /// </summary>
    private static Message Ask(int port, Message request) => AccountClient.RequestAsync($"127.0.0.1:{port}", request).GetAwaiter().GetResult();

    /// <summary>The second player: in the world through the protocol.</summary>
    private Peer Join(string name)
    {
        var peer = new Peer(_server.Port);
        _peers.Add(peer);
        // The account and password are the ones MakeAccount uses.
        peer.Send(new Hello(name, 33, Password, Number));
        // The peer waits for Welcome, so anything it sends afterwards is sent from inside the
        // world.
        Expect<Welcome>(peer, _ => true);
        return peer;
    }

    /// <summary>Steps the client's frames until that player has received such a message.</summary>
    private T Expect<T>(Peer peer, Func<T, bool> match) where T : Message => Until(() => peer.Received.OfType<T>().FirstOrDefault(match));
}
