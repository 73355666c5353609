/*
 * Builds the game's start menu as one Godot Control: a backdrop, a column of action buttons, and a
 * layer where Open builds one window at a time from a builder method. The login and account
 * windows check the input with AccountRules and send one request through Ask. When the server
 * answers with a character list, they store the credentials with Remember and go on to the
 * character list or the character creator. The creator shows a rotating 3D preview that
 * SelectGender rebuilds from the gender, body and outfit kept in Settings.Current. _Process drives
 * both that spin and a short UDP search for servers on the local network, and Start hands over to
 * the main scene through EnterGame.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elderfalls.Shared;
using JuegoMmo.Net;

namespace JuegoMmo;

/// <summary>Menú principal: cuenta y contraseña, crear cuenta, tus
/// personajes, crear uno nuevo, y jugar.
///
/// Los botones abren ventanas sobre el menú en lugar de cambiar de
/// pantalla.</summary>
public partial class Menu : Control
{
    /// <summary>
    /// Scene loaded by EnterGame, both after Start and for the command-line shortcuts in _Ready.
    /// </summary>
    private const string MainScene = "res://scenes/Main.tscn";

    /// <summary>
    /// Toggle buttons of the creator, indexed like CharacterSheet.Genders and
    /// CharacterSheet.Bodies. BuildCharacter clears both lists and BuildCreator refills them, so
    /// they hold only the buttons of the creator now open.
    /// </summary>
    private List<Button> _genderButtons = new();
    private List<Button> _bodyButtons = new();
    /// <summary>
    /// Server field of the login window. It can belong to a window already freed, which is why
    /// ServerText checks it with IsInstanceValid before reading it.
    /// </summary>
    private LineEdit _server;
    private LineEdit _password;
    /// <summary>
    /// The two factory addresses. _Process replaces the server field with a found home server only
    /// while the field still holds one of these.
    /// </summary>
    private const string LocalServer = "127.0.0.1:7171";
    private const string OfficialServer = "203.0.113.10:7171";
    /// <summary>
    /// Socket of the LAN search, null when no search runs. StartLanSearch creates it, and _Process,
    /// Close and _ExitTree close it.
    /// </summary>
    private PacketPeerUdp _udp;
    /// <summary>
    /// Seconds until the next broadcast. It starts at 0, so the first search broadcasts on its
    /// first frame, and _Process resets it to 1 after each AskLan call.
    /// </summary>
    private double _askIn;
    /// <summary>
    /// Server addresses (sender IP plus reported port) already listed, so a server that answers
    /// every broadcast gets only one button. BuildLogin clears it for each new login window.
    /// </summary>
    private readonly HashSet<string> _found = new();
    /// <summary>
    /// Seconds left in the current search. SearchLan sets it to 4 and _Process subtracts frame time
    /// until it closes the socket.
    /// </summary>
    private double _searchLeft = 4;
    private Label _lanLabel;
    private VBoxContainer _lanList;
    // La ventana con la que el jugador habla: se construye encima de la
    // escena, sin cambiar de pantalla.
    private Control _dialogLayer;
    /// <summary>
    /// Window returned by the current builder, or null when none is open. The Esc handler only acts
    /// while it is set.
    /// </summary>
    private Control _openDialog;

    // El arte de fondo del menú; si falta, el de siempre.
    private const string LoginArt = "res://assets/ui/login_art.jpg";
    private const string WebSite = "https://elderfalls.example";
    private LineEdit _account;
    private Label _status;
    /// <summary>
    /// True while Ask waits for the server. Login, CreateAccount and CreateCharacter return at once
    /// while it is set, so a second click or Enter does not send a second request.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Last character list received. In NewCharacter mode the creator's Back button returns to it.
    /// </summary>
    private CharacterList _characters;
    /// <summary>
    /// Name field of the creator. Legacy mode builds no such field.
    /// </summary>
    private LineEdit _newName;
    /// <summary>
    /// Parent of the preview model inside the creator's SubViewport. _Process spins it and
    /// SelectGender empties and refills it. Close does not clear it, so _Process tests it with
    /// IsInstanceValid.
    /// </summary>
    private Node3D _previewRoot;
    /// <summary>
    /// Model instance now shown in the preview. OutfitPicker and the picker's Changed handler tint
    /// it through this reference.
    /// </summary>
    private Node3D _previewModel;

    private static readonly Color Gold = new(1f, 0.82f, 0.4f, 1f);

    // Una viñeta: oscurece las esquinas para que la interfaz se lea sobre
    // un fondo brillante. Se dibuja por su cuenta.
    private partial class Vignette : Control
    {
        public override void _Ready()
        {
            SetAnchorsPreset(LayoutPreset.FullRect);
            // Redraw on every resize, because _Draw derives every rectangle from Size.
            Resized += QueueRedraw;
        }

        public override void _Draw()
        {
            var s = Size;
            const int rings = 24;
            // Draws 24 overlapping translucent rectangles at the bottom-left and top-right
            // corners, each smaller and fainter than the last, so the darkness piles up toward
            // those corners. With width W and height H, ring 0 (t = 0) starts at 0.45H, is 0.5W
            // wide and has alpha 0.09. Ring 12 (t = 0.5) starts at 0.725H, is 0.25W wide and has
            // alpha 0.045.
            for (int i = 0; i < rings; i++)
            {
                float t = (float)i / rings;
                float a = 0.03f * (1f - t);
                DrawRect(new Rect2(0, s.Y * (0.45f + 0.55f * t), s.X * (0.5f - 0.5f * t), s.Y),
                    new Color(0, 0, 0, a * 3), true);
                // Mirror of the first rectangle at the top-right corner. Ring 0 starts at 0.5W and
                // reaches 0.35H down, and the height shrinks toward zero as t nears 1. Sizes of a
                // full W or H make both rectangles extend past the control's edge.
                DrawRect(new Rect2(s.X * (0.5f + 0.5f * t), 0, s.X, s.Y * (0.35f - 0.35f * t)),
                    new Color(0, 0, 0, a * 3), true);
            }
            // A uniform 12% black wash over the whole control, drawn after the corner rings.
            DrawRect(new Rect2(Vector2.Zero, s), new Color(0, 0, 0, 0.12f), true);
        }
    }

    public override void _Ready()
    {
        // Editor de mapas embebido: se abre con --editor o --editorshot=, una vez, al arrancar.
        var boot = OS.GetCmdlineUserArgs();
        // The "editor_abierto" flag is stored as metadata on the SceneTree, which outlives scene
        // changes. The editor therefore opens only on the first load; when Menu is loaded again
        // later, the flag is set and the normal menu is built.
        if ((Array.IndexOf(boot, "--editor") >= 0 || HasArgPrefix("--editorshot=")) && !GetTree().HasMeta("editor_abierto"))
        {
            GetTree().SetMeta("editor_abierto", true);
            // Deferred so the scene change runs after _Ready returns instead of while the menu is
            // still entering the tree.
            CallDeferred(MethodName.OpenEditor);
            return;
        }
        // Arranques directos al juego (capturas, demos, pruebas, servidor
        // dado por argumento).
        foreach (var arg in boot)
            if (arg.StartsWith("--shots=") || arg.StartsWith("--demo=") ||
                arg.StartsWith("--perf=") || arg.StartsWith("--lista-export=") ||
                arg == "--nohud" ||
                (arg.StartsWith("--server=") && GameSession.LastError == null))
            {
                // "--server=" counts only while GameSession.LastError is null. Once an error has
                // been recorded, the menu is built instead, and BuildUi starts at the login window
                // that shows the error.
                CallDeferred(MethodName.EnterGame);
                return;
            }

        // Ocupa toda la pantalla y toma el tema de la interfaz si lo hay.
        SetAnchorsPreset(LayoutPreset.FullRect);
        // When UiKit.Theme() returns null, the default theme stays in place.
        var paperTheme = UiKit.Theme();
        if (paperTheme != null) Theme = paperTheme;
        // Los catálogos, como los lee el mundo (los nombres de las vocaciones de tus personajes).
        GameData.Load(GameData.FindDataDir(GamePaths.Root));
        BuildUi();

        // Capturas para revisar el menú.
        foreach (var arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("--menushot="))
            {
                // Gives the menu 1.5 seconds to appear, then writes the viewport image as a PNG to
                // the path after "--menushot=" and quits. Each such argument starts its own timer.
                GetTree().CreateTimer(1.5).Timeout += () =>
                {
                    GetViewport().GetTexture().GetImage().SavePng(arg["--menushot=".Length..]);
                    GetTree().Quit();
                };
            }
    }

    /// <summary>Monta el menú: el arte de fondo, la viñeta, el título, la
    /// columna de acciones a la izquierda, la versión y la capa de las
    /// ventanas, que salen a la derecha de la columna.</summary>
    private void BuildUi()
    {
        // If the login art exists, it is used with linear filtering; otherwise the fallback PNG is
        // used with nearest filtering, which keeps its pixels sharp.
        var art = new TextureRect
        {
            Texture = GD.Load<Texture2D>(ResourceLoader.Exists(LoginArt) ? LoginArt : "res://assets/ui/menu_bg.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            TextureFilter = ResourceLoader.Exists(LoginArt) ? TextureFilterEnum.Linear : TextureFilterEnum.Nearest,
        };
        art.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(art);
        // The vignette covers the whole screen and ignores the mouse, so it never takes input.
        AddChild(new Vignette { MouseFilter = MouseFilterEnum.Ignore });

        // Título y subtítulo, arriba a la derecha.
        var logo = new VBoxContainer
        {
            AnchorLeft = 1, AnchorRight = 1,
            OffsetLeft = -560, OffsetRight = -40, OffsetTop = 28, OffsetBottom = 200,
        };
        // Negative separation pulls the subtitle up under the large title.
        logo.AddThemeConstantOverride("separation", -10);
        AddChild(logo);
        var title = new Label { Text = "ELDERFALLS", HorizontalAlignment = HorizontalAlignment.Right };
        title.AddThemeFontSizeOverride("font_size", 96);
        title.AddThemeColorOverride("font_color", Gold);
        title.AddThemeColorOverride("font_outline_color", new Color(0.15f, 0.08f, 0.02f, 1f));
        title.AddThemeConstantOverride("outline_size", 16);
        title.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.6f));
        title.AddThemeConstantOverride("shadow_offset_y", 6);
        logo.AddChild(title);
        var sub = new Label { Text = "F O R E V E R", HorizontalAlignment = HorizontalAlignment.Right };
        sub.AddThemeFontSizeOverride("font_size", 20);
        sub.AddThemeColorOverride("font_color", new Color(0.95f, 0.9f, 0.8f, 1f));
        sub.AddThemeColorOverride("font_outline_color", Colors.Black);
        sub.AddThemeConstantOverride("outline_size", 6);
        logo.AddChild(sub);

        // La columna de acciones, abajo a la izquierda.
        var panel = new PanelContainer
        {
            AnchorTop = 1, AnchorBottom = 1,
            OffsetLeft = 40, OffsetTop = -330, OffsetBottom = -40,
            GrowVertical = GrowDirection.Begin,
        };
        // Uses the theme's "panel" box when UiKit provides one, otherwise the flat fallback from
        // PanelStyle.
        panel.AddThemeStyleboxOverride("panel", UiKit.Box("panel", 0.85f, 2f) ?? PanelStyle(0.82f));
        AddChild(panel);
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        panel.AddChild(col);
        // Every button except Salir opens its window through Open, which first closes whatever
        // window was open.
        SmallButton(col, "Entrar al juego").Pressed += () => Open(BuildLogin);
        SmallButton(col, "Crear cuenta").Pressed += () => Open(BuildCreateAccount);
        SmallButton(col, "Opciones").Pressed += () => Open(BuildOptions);
        SmallButton(col, "Información").Pressed += () => Open(BuildInfo);
        SmallButton(col, "Salir").Pressed += () => GetTree().Quit();

        // Versión, discreta.
        var ver = new Label
        {
            Text = "Versión 33",
            AnchorLeft = 1, AnchorRight = 1, AnchorTop = 1, AnchorBottom = 1,
            OffsetLeft = -200, OffsetRight = -16, OffsetTop = -34, OffsetBottom = -10,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        ver.AddThemeFontSizeOverride("font_size", 12);
        ver.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.6f));
        AddChild(ver);

        // La capa de las ventanas.
        _dialogLayer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _dialogLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        _dialogLayer.OffsetLeft = 290;  // la ventana a la derecha de la columna
        AddChild(_dialogLayer);

        // La ventana de inicio: el acceso si la última conexión falló, o la
        // que pida --menupage= (para revisar el aspecto de cada paso).
        string start = GameSession.LastError != null ? "login" : "";
        foreach (var arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("--menupage="))
                start = arg["--menupage=".Length..];
        switch (start)
        {
            case "login": Open(BuildLogin); break;
            case "personaje":
                Open(() => BuildCharacter(CreatorMode.Offline));
                break;
            case "cuenta": Open(BuildCreateAccount); break;
            case "personajes":
                // A made-up list with two characters, a maximum of 5 and an empty map name. It
                // shows the list window without a server.
                Open(() => BuildCharacters(new CharacterList(1234567, new[]
                {
                    new CharacterInfo("Juan Del Bosque", 12, 1, 0, 0, Look.Default),
                    new CharacterInfo("Lira Sombra", 3, 0, 1, 2, Look.Default),
                }, 5, "")));
                break;
            case "opciones": Open(BuildOptions); break;
            case "info": Open(BuildInfo); break;
        }
    }

    /// <summary>Esc cierra la ventana abierta.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        // Acts only while a window is open, so Esc with no window is left for other handlers.
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape
            && _openDialog != null)
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    // -------- ventanas sobre el menú ----------------------------------------

    /// <summary>Abre una ventana sobre el menú, cerrando la anterior.</summary>
    private void Open(Func<Control> build)
    {
        // Closing first keeps at most one window in the layer. The builder then runs and may
        // replace fields such as _account and _status while the old nodes wait for their deferred
        // free.
        Close();
        var dialog = build();
        _openDialog = dialog;
        var center = new CenterContainer();
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        _dialogLayer.AddChild(center);
        // La ventana nunca se sale de la pantalla: los botones de abajo
        // tienen que verse en cualquier resolución. Si no cabe, se desplaza.
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(dialog.GetCombinedMinimumSize().X + 24, 0),
        };
        // The scroll area is as wide as the dialog's minimum width plus 24 pixels. Horizontal
        // scrolling is off, so the window never scrolls sideways.
        center.AddChild(scroll);
        scroll.AddChild(dialog);
        // The height is set at the end of the frame, once the dialog's minimum size is known: its
        // own minimum height, capped at the viewport height minus 40. A 700-pixel dialog in a
        // 600-pixel viewport gets a 560-pixel scroll area, while a 400-pixel dialog keeps 400. The
        // validity check covers a window closed before the call runs.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(scroll)) return;
            float maxH = Mathf.Min(dialog.GetCombinedMinimumSize().Y, GetViewportRect().Size.Y - 40);
            scroll.CustomMinimumSize = new Vector2(dialog.GetCombinedMinimumSize().X + 16, maxH);
        }).CallDeferred();
    }

    private void Close()
    {
        // Every child of the layer (the centering container holding the window) is queued for
        // freeing. Fields such as _account then point to nodes that will soon be invalid.
        foreach (Node child in _dialogLayer.GetChildren())
            child.QueueFree();
        _openDialog = null;
        _previewModel = null;  // colgaba de la ventana
        // Stopping the LAN search here ties its life to the login window that shows its results.
        _udp?.Close();
        _udp = null;
    }

    /// <summary>La ventana común: tablilla con título de oro, botón de
    /// cerrar, un separador y el cuerpo debajo.</summary>
    private PanelContainer Dialog(string title, out VBoxContainer body,
        float width = 440)
    {
        // Callers add the returned panel to the tree, and append their own controls to body, which
        // is the column under the separator.
        var p = new PanelContainer { CustomMinimumSize = new Vector2(width, 0) };
        p.AddThemeStyleboxOverride("panel", UiKit.Box("panel", 0.9f, 4f) ?? PanelStyle(0.9f, 22));
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 10);
        p.AddChild(col);
        var head = new HBoxContainer();
        col.AddChild(head);
        var t = new Label { Text = title, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        t.AddThemeFontSizeOverride("font_size", 26);
        t.AddThemeColorOverride("font_color", Gold);
        t.AddThemeColorOverride("font_outline_color", Colors.Black);
        t.AddThemeConstantOverride("outline_size", 6);
        head.AddChild(t);
        var closeBtn = new Button
        {
            Text = "×", Flat = true, FocusMode = FocusModeEnum.None,
            TooltipText = "Cerrar (Esc)",
        };
        closeBtn.AddThemeFontSizeOverride("font_size", 22);
        closeBtn.Pressed += Close;
        head.AddChild(closeBtn);
        col.AddChild(new HSeparator());
        body = col;
        return p;
    }

    /// <summary>La tablilla de respaldo, con borde de oro y sombra, para
    /// cuando el tema no trae la suya. <paramref name="alpha"/> es su
    /// opacidad.</summary>
    private static StyleBoxFlat PanelStyle(float alpha, int margin = 14)
    {
        var s = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.05f, 0.035f, alpha),
            BorderColor = Gold with { A = 0.7f },
            ShadowColor = new Color(0, 0, 0, 0.5f),
            ShadowSize = 12,
        };
        s.SetBorderWidthAll(2);
        s.SetCornerRadiusAll(8);
        s.SetContentMarginAll(margin);
        return s;
    }

    /// <summary>El botón de la columna de acciones, algo más pequeño.</summary>
    private static Button SmallButton(Container parent, string text)
    {
        // Same as MenuButton, but with a fixed 230×44 size and font size 18 for the action column.
        var b = MenuButton(parent, text);
        b.CustomMinimumSize = new Vector2(230, 44);
        b.AddThemeFontSizeOverride("font_size", 18);
        return b;
    }

    private Control BuildLogin()
    {
        var d = Dialog("Entrar al juego", out var col, width: 440);
        // Prefills the session account if it is positive, else the last saved account. The field
        // stays empty when neither is positive.
        long n = GameSession.Account > 0 ? GameSession.Account : Settings.Current.LastAccount;
        _account = Field(col, "Número de cuenta", n > 0 ? n.ToString() : "");
        _password = Field(col, "Contraseña", GameSession.Password);
        _password.Secret = true;

        // El servidor va escondido salvo que no sea el oficial; con «Otro
        // servidor…» se muestra y se buscan servidores en la red de casa.
        bool local = DefaultServer() != OfficialServer;
        // The extra server section is visible from the start when the default server is not the
        // official constant. The LAN search then starts at once; otherwise it starts only when the
        // toggle below is pressed.
        var other = new VBoxContainer { Visible = local };
        other.AddThemeConstantOverride("separation", 6);
        _server = Field(other, "Servidor", DefaultServer());
        // Each edit writes straight into GameSession.Server. Blank text is stored as null, so
        // DefaultServer falls back to the saved or official server.
        _server.TextChanged += t => GameSession.Server = t.Trim().Length > 0 ? t.Trim() : null;
        _lanLabel = new Label
        {
            Text = "Buscando servidores en casa…",
            Modulate = new Color(1, 1, 1, 0.75f),
        };
        _lanLabel.AddThemeFontSizeOverride("font_size", 13);
        other.AddChild(_lanLabel);
        _lanList = new VBoxContainer();
        other.AddChild(_lanList);
        // Forget servers found by an earlier login window, whose buttons were freed with it.
        _found.Clear();
        if (other.Visible) SearchLan();

        _status = StatusLabel(col);
        // An error from the last connection is shown once and then cleared, so reopening this
        // window no longer shows it.
        string prev = GameSession.LastError;
        if (prev != null)
        {
            ShowStatus(prev);
            GameSession.LastError = null;
        }

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 10);
        col.AddChild(buttons);
        var go = MenuButton(buttons, "Entrar");
        go.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        go.Pressed += Login;
        var create = MenuButton(buttons, "Crear cuenta");
        create.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        create.Pressed += () => Open(BuildCreateAccount);

        // Jugar sin servidor, debajo y más pequeño.
        var offline = MenuButton(col, "Jugar sin conexión");
        offline.AddThemeFontSizeOverride("font_size", 15);
        offline.CustomMinimumSize = new Vector2(0, 36);
        offline.Pressed += () => Open(() => BuildCharacter(CreatorMode.Offline));

        // Added after the buttons, so the server section and its search results sit below them.
        col.AddChild(other);
        var toggle = new Button
        {
            Text = "Otro servidor…", Flat = true, FocusMode = FocusModeEnum.None,
            Visible = !other.Visible,
        };
        toggle.AddThemeFontSizeOverride("font_size", 12);
        toggle.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.5f));
        toggle.Pressed += () =>
        {
            other.Visible = true;
            toggle.Visible = false;
            SearchLan();
        };
        col.AddChild(toggle);

        _account.TextSubmitted += _ => _password.GrabFocus();
        _password.TextSubmitted += _ => Login();
        // Focus is given at the end of the frame, once the field is in the tree. It goes to the
        // account field when that is empty and to the password otherwise. The check covers a
        // window closed in the meantime.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(_account)) return;
            if (_account.Text.Length == 0) _account.GrabFocus();
            else _password.GrabFocus();
        }).CallDeferred();
        return d;
    }

    private async void Login()
    {
        if (_busy) return;
        string account = _account.Text.Trim();
        string server = ServerText();
        // Any non-digit character, as in a plain name or even "1234ab", skips the account check.
        // The creator then opens in Legacy mode with account 0, and the text becomes the player
        // name.
        if (account.Length > 0 && !account.All(char.IsAsciiDigit))
        {
            // Un nombre en lugar de número: la entrada sin cuenta.
            GameSession.Account = 0;
            GameSession.PlayerName = account;
            GameSession.Password = _password.Text;
            GameSession.Server = server;
            Open(() => BuildCharacter(CreatorMode.Legacy));
            return;
        }

        // ParseNumber returns null for text the rules reject, empty text included.
        long? number = AccountRules.ParseNumber(account);
        if (number == null)
        {
            ShowStatus("Escribe tu número de cuenta: de 6 a 10 cifras.");
            return;
        }
        if (_password.Text.Length == 0)
        {
            ShowStatus("Escribe tu contraseña.");
            return;
        }

        string password = _password.Text;
        var response = await Ask(server, new AccountLogin(number.Value, password,
            33, "", ""));
        // On a refused or failed request, Ask has already shown the reason, so nothing more
        // happens here.
        if (response is not CharacterList list) return;
        // The credentials are stored only after the server has answered with a list.
        Remember(number.Value, password, server);
        Open(() => BuildCharacters(list));
    }

    /// <summary>Guarda el mapa del servidor al que va la conexión; si el
    /// juego no lo tiene, lo avisa y no deja seguir.</summary>
    private bool HasServerMap(CharacterList list)
    {
        // An empty map name leaves ServerMap null and passes the check. A named map passes only
        // while World.ServerMapPath is not null; otherwise the message is shown and the caller
        // gets false.
        GameSession.ServerMap = list.Map.Length > 0 ? list.Map : null;
        if (GameSession.ServerMap == null || World.ServerMapPath != null) return true;
        ShowStatus($"A tu juego le falta el mapa de este servidor ({list.Map}). " +
                   "Descarga la última versión.");
        return false;
    }

    private Control BuildCreateAccount()
    {
        var d = Dialog("Crear cuenta", out var col, width: 440);
        Note(col, "Elige un número de cuenta (de 6 a 10 cifras) y una " +
                  "contraseña. Son tu llave para entrar: apúntalos y no se los " +
                  "des a nadie. Más adelante podrás vincular tu correo para " +
                  "recuperarla.");

        // Replaces _account and _password with this window's fields. CreateAccount reads them
        // through these references.
        _account = Field(col, "Número de cuenta", "");
        var random = MenuButton(col, "Darme un número al azar");
        random.AddThemeFontSizeOverride("font_size", 14);
        random.CustomMinimumSize = new Vector2(0, 32);
        // Fills the field with a number from AccountRules, so the player sees and can note it
        // before creating the account.
        random.Pressed += () => _account.Text =
            AccountRules.RandomNumber(Random.Shared).ToString();

        _password = Field(col, "Contraseña (al menos 8 caracteres)", "");
        _password.Secret = true;
        var repeat = Field(col, "Repite la contraseña", "");
        repeat.Secret = true;
        _status = StatusLabel(col);

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 10);
        col.AddChild(buttons);
        var back = MenuButton(buttons, "Atrás");
        back.CustomMinimumSize = new Vector2(120, 46);
        back.Pressed += () => Open(BuildLogin);
        var create = MenuButton(buttons, "Crear cuenta");
        create.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The repeat field is local to this builder, so its text is passed in at the moment of the
        // press.
        create.Pressed += () => CreateAccount(repeat.Text);

        _account.TextSubmitted += _ => _password.GrabFocus();
        _password.TextSubmitted += _ => repeat.GrabFocus();
        repeat.TextSubmitted += _ => CreateAccount(repeat.Text);
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(_account)) _account.GrabFocus();
        }).CallDeferred();
        return d;
    }

    private async void CreateAccount(string repeat)
    {
        if (_busy) return;
        // Checks run in order: number, password rules, then the match of the two passwords. The
        // first failure shows its message and nothing is sent.
        long? number = AccountRules.ParseNumber(_account.Text);
        if (number == null)
        {
            ShowStatus("El número de cuenta debe tener de 6 a 10 cifras y no empezar por 0.");
            return;
        }
        string password = _password.Text;
        string server = ServerText();
        // CheckPassword returns null for an accepted password, otherwise the message to show.
        string fault = AccountRules.CheckPassword(password);
        if (fault != null)
        {
            ShowStatus(fault);
            return;
        }
        if (repeat != password)
        {
            ShowStatus("Las dos contraseñas no coinciden.");
            return;
        }

        var response = await Ask(server, new CreateAccount(number.Value, password,
            33, "", ""));
        if (response is not CharacterList list) return;
        Remember(number.Value, password, server);
        // Keeping the list lets the creator's Back button, in NewCharacter mode, return to the
        // new, empty account.
        _characters = list;
        Open(() => BuildCharacter(CreatorMode.NewCharacter,
            note: $"Cuenta {AccountRules.Format(number.Value)} creada. Ahora, tu personaje."));
    }

    private Control BuildCharacters(CharacterList list)
    {
        _characters = list;
        var d = Dialog("Cuenta " + AccountRules.Format(list.Number), out var col, width: 560);

        var chars = list.Characters;
        // Preselects the character whose name matches Settings.Current.LastName, else the first
        // one. With no characters it stays null and Jugar is disabled.
        string selected = chars.FirstOrDefault(c => c.Name == Settings.Current.LastName)?.Name
                       ?? chars.FirstOrDefault()?.Name;
        if (chars.Length == 0)
            Note(col, "Aún no tienes personajes. Crea el primero.");

        // Holds every entry button, so a press can unpress all the others and the toggle buttons
        // behave as a single choice.
        var buttons = new List<Button>();
        foreach (var info in chars)
        {
            var b = MenuButton(col,
                $"{info.Name}   ·   nivel {info.Level}   ·   {Vocations.Get((Vocation)info.Vocation).Name}");
            b.ToggleMode = true;
            b.Alignment = HorizontalAlignment.Left;
            b.AddThemeFontSizeOverride("font_size", 17);
            // El personaje marcado, con su orla de oro.
            var selStyle = UiKit.Box("slot-selected", 0.7f, 4f);
            if (selStyle != null)
            {
                b.AddThemeStyleboxOverride("pressed", selStyle);
                b.AddThemeStyleboxOverride("hover_pressed", selStyle);
            }
            else
            {
                // Without a themed box, each state's current box is copied and given a left
                // margin, and the pressed states also get a brown fill and a gold 3-pixel border.
                // hover_pressed copies the pressed box, and the cast assumes the theme boxes are
                // StyleBoxFlat.
                foreach (string style in new[] { "normal", "hover", "pressed", "hover_pressed" })
                {
                    var s = (StyleBoxFlat)b.GetThemeStylebox(style == "hover_pressed"
                        ? "pressed" : style).Duplicate();
                    s.ContentMarginLeft = 16;
                    if (style.Contains("pressed"))
                    {
                        s.BgColor = new Color(0.55f, 0.36f, 0.1f, 0.95f);
                        s.BorderColor = Gold;
                        s.SetBorderWidthAll(3);
                    }
                    b.AddThemeStyleboxOverride(style, s);
                }
            }
            b.AddThemeColorOverride("font_pressed_color", new Color(1f, 0.97f, 0.85f, 1f));
            b.AddThemeColorOverride("font_hover_pressed_color", new Color(1f, 0.97f, 0.85f, 1f));
            // SetPressedNoSignal changes only the look. Marking the saved character never counts
            // as a click.
            b.SetPressedNoSignal(info.Name == selected);
            b.Pressed += () =>
            {
                selected = info.Name;
                foreach (var other in buttons) other.SetPressedNoSignal(other == b);
            };
            b.GuiInput += e =>
            {
                // A double click plays that character at once, without going through Jugar.
                if (e is InputEventMouseButton m && m.DoubleClick) Play(info);
            };
            buttons.Add(b);
        }

        _status = StatusLabel(col);

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 10);
        col.AddChild(actions);
        var back = MenuButton(actions, "Atrás");
        back.CustomMinimumSize = new Vector2(110, 46);
        back.Pressed += () => Open(BuildLogin);
        var create = MenuButton(actions, "Nuevo personaje");
        create.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // With list.Max of 5 and five characters, the button is disabled and its tooltip states
        // the limit.
        create.Disabled = chars.Length >= list.Max;
        create.TooltipText = create.Disabled ? $"Una cuenta puede tener como mucho {list.Max} personajes." : "";
        create.Pressed += () => Open(() => BuildCharacter(CreatorMode.NewCharacter));
        var play = MenuButton(actions, "Jugar");
        play.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        play.Disabled = chars.Length == 0;
        play.Pressed += () =>
        {
            // The character is looked up by name at press time, so the latest click decides.
            var info = chars.FirstOrDefault(c => c.Name == selected);
            if (info != null) Play(info);
        };
        return d;
    }

    private void Play(CharacterInfo c)
    {
        GameSession.PlayerName = c.Name;
        // Copies the character's look into Settings.Current, which Start then saves before the
        // game scene loads.
        Settings.Current.Gender = c.Gender;
        Settings.Current.Body = c.Body;
        Settings.Current.Outfit = c.Outfit;
        Start(online: true);
    }

    private async void CreateCharacter()
    {
        if (_busy) return;
        // The name is normalized before the check. That same form is sent and then looked for in
        // the reply, ignoring case.
        string name = AccountRules.NormalizeName(_newName.Text);
        string fault = AccountRules.CheckName(name);
        if (fault != null)
        {
            ShowStatus(fault);
            return;
        }

        // Sends the account and password that Remember stored in the session, with the look chosen
        // in this creator.
        var request = new CreateCharacter(GameSession.Account, GameSession.Password,
            name, Settings.Current.Gender, Settings.Current.Body, Settings.Current.Outfit, 33, "", "");
        var response = await Ask(DefaultServer(), request);
        if (response is CharacterList list)
        {
            var made = list.Characters.FirstOrDefault(c =>
                c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // If the returned list lacks the new name, nothing happens and the creator stays open.
            if (made != null)
            {
                _characters = list;
                Play(made);
            }
        }
    }

    /// <summary>Ida y vuelta al servidor con aviso de por dónde va.</summary>
    private async Task<CharacterList> Ask(string server, Message request)
    {
        // _busy is set before the await and cleared after it, so the handlers ignore presses while
        // the request is out.
        _busy = true;
        ShowStatus("Conectando con el servidor…", info: true);
        var reply = await AccountClient.RequestAsync(server, request);
        _busy = false;
        switch (reply)
        {
            case CharacterList list:
                ShowStatus("");
                // Clears the status first. A list is returned only if HasServerMap accepts it;
                // otherwise its message stays and the caller gets null.
                return HasServerMap(list) ? list : null;
            case AccountError error:
                ShowStatus(error.Message);
                return null;
            default:
                ShowStatus("El servidor ha contestado algo inesperado.");
                return null;
        }
    }

    private static void Remember(long number, string password, string server)
    {
        // Stores the credentials in the session for later requests, and stores the account and
        // server in Settings.Current, saved at once.
        GameSession.Account = number;
        GameSession.Password = password;
        GameSession.Server = server;
        Settings.Current.LastAccount = number;
        Settings.Current.LastServer = server;
        Settings.Save();
    }

    /// <summary>
    /// Precedence: the session's server, then the last saved non-empty server, then the official
    /// constant.
    /// </summary>
    private static string DefaultServer() => GameSession.Server ?? (Settings.Current.LastServer is { Length: > 0 } last ? last : OfficialServer);

    private string ServerText()
    {
        // Falls back to DefaultServer when the field is gone with its window or holds only spaces.
        if (!GodotObject.IsInstanceValid(_server) || _server.Text.Trim().Length <= 0)
            return DefaultServer();
        return _server.Text.Trim();
    }

    private void SearchLan()
    {
        // Gives the search a fresh 4-second window and opens a new socket. Servers already in
        // _found keep their buttons.
        _searchLeft = 4;
        StartLanSearch();
    }

    private static Label StatusLabel(Container box)
    {
        // Hidden until ShowStatus gives it text. The 380-pixel minimum width makes long messages
        // wrap.
        var l = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Visible = false,
            CustomMinimumSize = new Vector2(380, 0),
        };
        l.AddThemeFontSizeOverride("font_size", 15);
        box.AddChild(l);
        return l;
    }

    private void ShowStatus(string text, bool info = false)
    {
        // A reply can arrive after its window was closed. The label is then freed and the status
        // is dropped.
        if (!GodotObject.IsInstanceValid(_status)) return;
        _status.Text = text;
        // Empty text hides the label. info switches from the reddish error colour to grey.
        _status.Visible = text.Length > 0;
        _status.AddThemeColorOverride("font_color",
            info ? new Color(0.85f, 0.85f, 0.8f, 1f) : new Color(1f, 0.5f, 0.45f, 1f));
    }

    private static void Note(Container box, string text)
    {
        var l = new Label
        {
            Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(380, 0),
        };
        l.AddThemeFontSizeOverride("font_size", 14);
        l.AddThemeColorOverride("font_color", new Color(0.85f, 0.82f, 0.75f, 1f));
        box.AddChild(l);
    }

    private Control BuildCharacter(CreatorMode mode, string note = null)
    {
        // The lists are refilled by BuildCreator below, so they never keep buttons of a freed
        // creator.
        _genderButtons.Clear();
        _bodyButtons.Clear();
        string title = mode switch
        {
            CreatorMode.Offline => "Tu personaje · sin conexión",
            CreatorMode.NewCharacter => "Nuevo personaje",
            _ => "Tu personaje · " + GameSession.PlayerName,
        };
        var d = Dialog(title, out var col, width: 760);
        if (note != null) Note(col, note);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 24);
        col.AddChild(row);
        row.AddChild(BuildCreator());
        var side = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        side.AddThemeConstantOverride("separation", 10);
        row.AddChild(side);

        // Legacy mode already has the name typed at login, so it gets no name field.
        if (mode != CreatorMode.Legacy)
        {
            // Offline prefills the last name played, else the session's player name. NewCharacter
            // starts empty and takes the focus.
            _newName = Field(side, "Nombre del personaje", mode == CreatorMode.Offline
                ? (Settings.Current.LastName.Length > 0 ? Settings.Current.LastName : GameSession.PlayerName)
                : "");
            // Overrides the 40-character limit that Field sets.
            _newName.MaxLength = 20;
            Callable.From(() =>
            {
                if (GodotObject.IsInstanceValid(_newName) && _newName.Text.Length == 0)
                    _newName.GrabFocus();
            }).CallDeferred();
        }

        OutfitPicker(side);
        var hint = new Label
        {
            Text = "Puedes cambiar el atuendo cuando quieras dentro del juego (micromenú, Ctrl+T).",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        hint.AddThemeFontSizeOverride("font_size", 12);
        hint.AddThemeColorOverride("font_color", new Color(0.75f, 0.75f, 0.75f, 1f));
        side.AddChild(hint);
        side.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        _status = StatusLabel(side);

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 10);
        side.AddChild(buttons);
        var back = MenuButton(buttons, "Atrás");
        back.CustomMinimumSize = new Vector2(120, 46);
        // In NewCharacter mode with a known list, Back returns to that list; in any other case it
        // returns to login.
        back.Pressed += () =>
        {
            if (mode == CreatorMode.NewCharacter && _characters is { } list)
            {
                Open(() => BuildCharacters(list));
                return;
            }
            Open(BuildLogin);
        };
        var play = MenuButton(buttons, mode switch
        {
            CreatorMode.Offline => "Jugar sin conexión",
            CreatorMode.NewCharacter => "Crear y jugar",
            _ => "Jugar",
        });
        play.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        play.Pressed += () =>
        {
            // Offline enters without a server and falls back to "Aventurero" for an empty name.
            // NewCharacter asks the server first. Legacy enters online with the name from login.
            switch (mode)
            {
                case CreatorMode.Offline:
                    string name = AccountRules.NormalizeName(_newName.Text);
                    GameSession.PlayerName = name.Length > 0 ? name : "Aventurero";
                    Start(online: false);
                    break;
                case CreatorMode.NewCharacter:
                    CreateCharacter();
                    break;
                default:
                    Start(online: true);
                    break;
            }
        };
        if (mode != CreatorMode.Legacy)
            _newName.TextSubmitted += _ => play.EmitSignal(BaseButton.SignalName.Pressed);
        return d;
    }

    // -------- opciones e información ----------------------------------------

    private Control BuildOptions()
    {
        var d = Dialog("Opciones", out var col, width: 420);
        // Each option writes to Settings.Current and saves on every change.
        CheckOption(col, "Pantalla completa (F11)",
            () => Settings.Current.Fullscreen, v => Settings.Current.Fullscreen = v);
        SliderOption(col, "Música",
            () => Settings.Current.MusicVolume, v => Settings.Current.MusicVolume = v);
        SliderOption(col, "Efectos",
            () => Settings.Current.EffectsVolume, v => Settings.Current.EffectsVolume = v);
        var more = new Label
        {
            Text = "Más ajustes dentro del juego (micromenú → Ajustes).",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        more.AddThemeFontSizeOverride("font_size", 12);
        more.AddThemeColorOverride("font_color", new Color(0.75f, 0.75f, 0.75f, 1f));
        col.AddChild(more);
        col.AddChild(new HSeparator());
        var editor = MenuButton(col, "Editor de mapas");
        editor.AddThemeFontSizeOverride("font_size", 15);
        editor.Pressed += OpenEditor;
        return d;
    }

    /// <summary>Una opción de sí o no que se guarda al cambiarla.</summary>
    private static void CheckOption(Container parent, string text,
        Func<bool> get, Action<bool> set)
    {
        var c = new CheckBox { Text = text, ButtonPressed = get(), FocusMode = FocusModeEnum.None };
        c.AddThemeFontSizeOverride("font_size", 16);
        c.Toggled += v => { set(v); Settings.Save(); };
        parent.AddChild(c);
    }

    private static void SliderOption(Container parent, string text,
        Func<float> get, Action<float> set)
    {
        var row = new HBoxContainer();
        var lab = new Label { Text = text, CustomMinimumSize = new Vector2(110, 0) };
        lab.AddThemeFontSizeOverride("font_size", 16);
        row.AddChild(lab);
        // The 0-to-1 range in steps of 0.05 gives 21 positions.
        var s = new HSlider { MinValue = 0, MaxValue = 1, Step = 0.05, Value = get(),
            SizeFlagsHorizontal = SizeFlags.ExpandFill, FocusMode = FocusModeEnum.None };
        s.ValueChanged += v => { set((float)v); Settings.Save(); };
        row.AddChild(s);
        parent.AddChild(row);
    }

    private Control BuildInfo()
    {
        var d = Dialog("Información", out var col, width: 520);
        // FitContent with scrolling off makes the label grow to its text. Open's scroll area then
        // handles any overflow.
        var txt = new RichTextLabel
        {
            BbcodeEnabled = true, FitContent = true, ScrollActive = false,
            CustomMinimumSize = new Vector2(480, 0),
            Text = "[b]Elderfalls[/b] es un MMO de casillas en 3D: lento, social y sin " +
                   "trampas. Explora, caza, haz misiones, comercia y forma grupo con " +
                   "otros jugadores.\n\n" +
                   "[b]Controles:[/b] flechas o clic para moverte · clic derecho para " +
                   "atacar, hablar y usar · F1 poción · F7 luz · F11 pantalla completa · " +
                   "V para hablar por voz.\n\n" +
                   $"Versión 33 · Web: {WebSite}",
        };
        txt.AddThemeFontSizeOverride("normal_font_size", 15);
        txt.AddThemeFontSizeOverride("bold_font_size", 15);
        col.AddChild(txt);
        var web = MenuButton(col, "Abrir la web");
        web.AddThemeFontSizeOverride("font_size", 15);
        // ShellOpen hands the web address to the system's default handler.
        web.Pressed += () => OS.ShellOpen(WebSite);
        return d;
    }

    // -------- servidores y conexión -----------------------------------------

    private void StartLanSearch()
    {
        _udp = new PacketPeerUdp();
        // Port 0 lets the system pick a free port on all interfaces, with a 64 KiB buffer. If
        // binding fails, the search is simply off and its label is hidden.
        if (_udp.Bind(0, "*", 64 * 1024) != Error.Ok)
        {
            _udp = null;
            _lanLabel.Visible = false;
            return;
        }
        // Broadcast must be enabled before packets can be sent to the .255 targets in AskLan.
        _udp.SetBroadcastEnabled(true);
    }

    private void AskLan()
    {
        if (_udp == null) return;
        var bytes = "ELDERFALLS?".ToUtf8Buffer();
        // Al broadcast general y a cada red privada de casa, supuesta /24.
        var targets = new List<string> { "255.255.255.255" };
        // A local address 192.x.y.z adds 192.x.y.255 as a target. Only the first octet is tested.
        // Addresses that do not split into four parts, such as IPv6 ones, are skipped.
        foreach (string local in IP.GetLocalAddresses())
        {
            var parts = local.Split('.');
            if (parts.Length == 4 &&
                (parts[0] == "192" || parts[0] == "10" || parts[0] == "172"))
                targets.Add($"{parts[0]}.{parts[1]}.{parts[2]}.255");
        }
        foreach (string dest in targets)
        {
            // The same query goes to every target on port 7171, the port used in both factory
            // addresses.
            _udp.SetDestAddress(dest, 7171);
            _udp.PutPacket(bytes);
        }
    }

    public override void _Process(double delta)
    {
        if (_previewRoot != null && GodotObject.IsInstanceValid(_previewRoot))
            _previewRoot.RotateY((float)delta * 0.5f);
        // Nothing to read without a socket, or when the result list was freed with its window.
        if (_udp == null || !GodotObject.IsInstanceValid(_lanList)) return;
        while (_udp.GetAvailablePacketCount() > 0)
        {
            string text = _udp.GetPacket().GetStringFromUtf8();
            string from = _udp.GetPacketIP();
            var parts = text.Split('|');
            // A reply has four fields separated by '|', and the first must be "ELDERFALLS!". The
            // second is shown as text, the third as the player count ("jugador" only for "1"), and
            // the fourth is the port joined to the sender's IP. A reply with port 7171 from host H
            // becomes H:7171.
            if (parts.Length == 4 && parts[0] == "ELDERFALLS!")
            {
                string address = from + ":" + parts[3];
                if (_found.Add(address))
                {
                    var b = MenuButton(_lanList,
                        $"En casa: {parts[1]} · {parts[2]} {(parts[2] == "1" ? "jugador" : "jugadores")}");
                    b.TooltipText = address;
                    b.Pressed += () =>
                    {
                        // Pressing fills the field and the session, then logs in straight away.
                        _server.Text = GameSession.Server = address;
                        Login();
                    };
                    // Si el campo seguía con el valor de fábrica, se pone el de casa.
                    if (_server.Text.Trim() is LocalServer or OfficialServer)
                        _server.Text = GameSession.Server = address;
                    _lanLabel.Text = "Servidor de casa encontrado: pulsa para entrar.";
                }
            }
        }
        // When the window runs out, the message is changed only if nothing was found. The socket
        // is closed either way, and _Process skips further reads from then on.
        _searchLeft -= delta;
        if (_searchLeft <= 0)
        {
            if (_found.Count == 0)
                _lanLabel.Text = "No hay servidor en casa. Escribe su dirección o juega sin conexión.";
            _udp.Close();
            _udp = null;
            return;
        }
        _askIn -= delta;
        // One broadcast round per second, so the 4-second window sends about four rounds.
        if (_askIn <= 0)
        {
            _askIn = 1.0;
            AskLan();
        }
    }

    /// <summary>
    /// Leaving the tree, for example on a scene change, does not go through Close, so the socket is
    /// closed here.
    /// </summary>
    public override void _ExitTree() => _udp?.Close();

    // -------- apariencia y botones comunes ----------------------------------

    /// <summary>Tres modos del creador del personaje.</summary>
    private enum CreatorMode { Offline, Legacy, NewCharacter }

    private Control BuildCreator()
    {
        var col = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        col.AddThemeConstantOverride("separation", 10);

        // Un marco para la vista previa del personaje.
        var frame = new PanelContainer();
        var fs = new StyleBoxFlat { BgColor = new Color(0.05f, 0.04f, 0.03f, 0.55f), BorderColor = new Color(1f, 0.82f, 0.4f, 0.5f) };
        fs.SetBorderWidthAll(2);
        fs.SetCornerRadiusAll(10);
        frame.AddThemeStyleboxOverride("panel", fs);
        col.AddChild(frame);

        var svc = new SubViewportContainer { Stretch = true, CustomMinimumSize = new Vector2(240, 300) };
        frame.AddChild(svc);
        // OwnWorld3D keeps the preview's light, camera and model apart from any other 3D world.
        // The transparent background lets the frame's style show through.
        var vp = new SubViewport { OwnWorld3D = true, TransparentBg = true, Msaa3D = Viewport.Msaa.Msaa4X };
        svc.AddChild(vp);
        vp.AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.ClearColor,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.8f, 0.78f, 0.75f, 1f),
            AmbientLightEnergy = 0.8f,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
        } });
        var light = new DirectionalLight3D { LightEnergy = 1.5f };
        vp.AddChild(light);
        light.LookAtFromPosition(new Vector3(2, 3, 3), Vector3.Zero);
        var camera = new Camera3D { Fov = 34 };
        vp.AddChild(camera);
        // The camera sits 4.3 units in front at height 1.25 and aims slightly down at height 1.05.
        camera.LookAtFromPosition(new Vector3(0, 1.25f, 4.3f), new Vector3(0, 1.05f, 0));
        _previewRoot = new Node3D();
        vp.AddChild(_previewRoot);

        var caption = new Label { Text = "Tu personaje", HorizontalAlignment = HorizontalAlignment.Center };
        caption.AddThemeColorOverride("font_color", Gold);
        caption.AddThemeColorOverride("font_outline_color", Colors.Black);
        caption.AddThemeConstantOverride("outline_size", 5);
        col.AddChild(caption);

        var genders = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        genders.AddThemeConstantOverride("separation", 8);
        col.AddChild(genders);
        for (int i = 0; i < CharacterSheet.Genders.Length; i++)
        {
            // Copied per iteration so each lambda keeps its own index instead of the loop
            // variable's final value.
            int index = i;
            var b = new Button
            {
                Text = CharacterSheet.Genders[i], ToggleMode = true, FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(110, 34),
            };
            b.Pressed += () => SelectGender(index);
            genders.AddChild(b);
            _genderButtons.Add(b);
        }

        // Los cuerpos, en dos columnas.
        var bodies = new GridContainer { Columns = 2 };
        bodies.AddThemeConstantOverride("h_separation", 8);
        bodies.AddThemeConstantOverride("v_separation", 6);
        col.AddChild(bodies);
        for (int i = 0; i < CharacterSheet.Bodies.Length; i++)
        {
            int index = i;
            var b = new Button
            {
                Text = CharacterSheet.Bodies[i], ToggleMode = true, FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(110, 30),
            };
            b.AddThemeFontSizeOverride("font_size", 14);
            b.Pressed += () => SelectBody(index);
            bodies.AddChild(b);
            _bodyButtons.Add(b);
        }

        // --mujer forces gender index 1; otherwise the saved gender is used. save: false because
        // this only shows the current choice.
        SelectGender(Array.IndexOf(OS.GetCmdlineUserArgs(), "--mujer") >= 0 ? 1 : Settings.Current.Gender, save: false);
        return col;
    }

    /// <summary>Elige el cuerpo y vuelve a montar la vista previa.</summary>
    private void SelectBody(int body)
    {
        // Saves the body, then reuses SelectGender with the current gender to mark the buttons and
        // rebuild the preview.
        Settings.Current.Body = body;
        Settings.Save();
        SelectGender(Settings.Current.Gender, save: false);
    }

    /// <summary>Marca el sexo elegido, habilita los cuerpos disponibles y
    /// vuelve a montar la vista previa con su animación y su atuendo.</summary>
    private void SelectGender(int gender, bool save = true)
    {
        Settings.Current.Gender = gender;
        if (save) Settings.Save();
        for (int i = 0; i < _genderButtons.Count; i++)
        {
            _genderButtons[i].SetPressedNoSignal(i == gender);
            // Each gender button gets a fresh box used for all four states, so hover does not
            // change its look. The chosen one has a gold 2-pixel border.
            var s = new StyleBoxFlat
            {
                BgColor = i == gender ? new Color(0.3f, 0.22f, 0.08f, 0.9f) : new Color(0.1f, 0.08f, 0.06f, 0.8f),
                BorderColor = i == gender ? Gold : new Color(0f, 0, 0, 0.6f),
            };
            s.SetBorderWidthAll(i == gender ? 2 : 1);
            s.SetCornerRadiusAll(4);
            foreach (string style in new[] { "normal", "hover", "pressed", "hover_pressed" })
                _genderButtons[i].AddThemeStyleboxOverride(style, s);
        }

        // Frees the old model and any other child of the root, such as leftovers from an earlier
        // rebuild.
        if (_previewModel != null && GodotObject.IsInstanceValid(_previewModel))
            _previewModel.QueueFree();
        foreach (Node child in _previewRoot.GetChildren()) child.QueueFree();

        // --preview=RUTA carga otro modelo; --parts=TEXTO muestra sólo las
        // mallas Base y las que contengan ese texto.
        string preview = null;
        string parts = null;
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            if (arg.StartsWith("--preview=")) preview = arg["--preview=".Length..];
            if (arg.StartsWith("--parts=")) parts = arg["--parts=".Length..];
        }
        // Los cuerpos aún no disponibles se ven, pero apagados.
        for (int i = 0; i < _bodyButtons.Count; i++)
        {
            // A body unavailable for this gender is disabled. Settings.Current.Body keeps its
            // value, but the preview uses body 0: with a stored body of 2 that is unavailable,
            // button 0 is marked and body 0's model is shown.
            bool ready = PlayerLooks.Available(gender, i);
            _bodyButtons[i].Disabled = !ready;
            _bodyButtons[i].TooltipText = ready ? "" : "Próximamente";
            _bodyButtons[i].SetPressedNoSignal(i == Settings.Current.Body && ready);
        }
        int body = PlayerLooks.Available(gender, Settings.Current.Body) ? Settings.Current.Body : 0;
        // Guards the creator case with no body buttons at all.
        if (_bodyButtons.Count > 0) _bodyButtons[body].SetPressedNoSignal(true);
        // A --preview path replaces the model chosen by gender and body, and such models get a
        // fixed 1.05 scale.
        _previewModel = GD.Load<PackedScene>(preview ?? PlayerLooks.ModelFor(gender, body)).Instantiate<Node3D>();
        _previewModel.Scale = Vector3.One * (preview != null ? 1.05f : PlayerLooks.ScaleFor(gender, body));
        // With --parts, only meshes whose name starts with "Base" or contains the given text stay
        // visible.
        if (parts != null)
            foreach (MeshInstance3D m in _previewModel.FindChildren("*", nameof(MeshInstance3D)))
                m.Visible = m.Name.ToString().StartsWith("Base")
                    || m.Name.ToString().Contains(parts);
        foreach (var arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("--tex="))
            {
                // --tex puts one unshaded-filtered material using that texture on every mesh.
                // Nearest filtering keeps the texels sharp.
                var tex = GD.Load<Texture2D>(arg["--tex=".Length..]);
                if (tex != null)
                {
                    var sm = new StandardMaterial3D { AlbedoTexture = tex, Roughness = 0.85f,
                        TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest };
                    foreach (MeshInstance3D m in _previewModel.FindChildren("*", nameof(MeshInstance3D)))
                        m.MaterialOverride = sm;
                }
            }
        _previewRoot.AddChild(_previewModel);
        // Si el modelo trae esqueleto pero no animaciones, toma prestada la
        // de reposo del héroe.
        if (_previewModel.FindChild("AnimationPlayer", true, false) == null &&
            _previewModel.FindChild("Skeleton3D", true, false) != null)
        {
            // The donor scene is instanced only to copy its "idle" clip. It never enters the tree,
            // so Free removes it at once.
            var donorScene = GD.Load<PackedScene>("res://assets/characters/tripo/hero_knight.glb");
            var donor = donorScene.Instantiate<Node3D>();
            if (donor != null)
            {
                if (donor.FindChild("AnimationPlayer", true, false) is AnimationPlayer da && da.HasAnimation("idle"))
                {
                    var lib = new AnimationLibrary();
                    // Duplicated so the clip no longer depends on the donor, which is freed below.
                    // The library is added under the empty name, so the clip is played simply as
                    // "idle".
                    lib.AddAnimation("idle", (Animation)da.GetAnimation("idle").Duplicate());
                    var player = new AnimationPlayer { Name = "AnimationPlayer" };
                    player.AddAnimationLibrary("", lib);
                    _previewModel.AddChild(player);
                }
                donor.Free();
            }
        }
        var ap = _previewModel.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
        if (ap != null && ap.HasAnimation("idle"))
        {
            // Set to loop before playing, so the preview keeps moving.
            ap.GetAnimation("idle").LoopMode = Animation.LoopModeEnum.Linear;
            ap.Play("idle");
        }
        // El atuendo del momento, también aquí.
        Creature.TintOutfit(_previewModel, Settings.Current.Outfit);
    }

    /// <summary>El selector de atuendo: corrige un atuendo no válido y tiñe
    /// la vista previa con cada cambio.</summary>
    private void OutfitPicker(Container parent)
    {
        var label = new Label { Text = "Atuendo" };
        label.AddThemeColorOverride("font_color", new Color(0.95f, 0.9f, 0.8f, 1f));
        label.AddThemeColorOverride("font_outline_color", Colors.Black);
        label.AddThemeConstantOverride("outline_size", 4);
        parent.AddChild(label);
        // Conserva sólo atuendos reales; los números viejos de paleta quedan obsoletos.
        if (!Look.IsValid(Settings.Current.Outfit) || Settings.Current.Outfit < 256)
        {
            // An outfit that is invalid or below 256 is unpacked into four values and packed
            // again.
            int[] v = Look.Unpack(Settings.Current.Outfit);
            Settings.Current.Outfit = Look.Pack(v[0], v[1], v[2], v[3]);
        }
        foreach (var arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("--look="))
            {
                // arg[7..] skips the seven characters of "--look=". Exactly four comma-separated
                // values are packed into the outfit; any other count is ignored.
                var v = arg[7..].Split(',');
                if (v.Length == 4) Settings.Current.Outfit = Look.Pack(
                    int.Parse(v[0]), int.Parse(v[1]), int.Parse(v[2]), int.Parse(v[3]));
            }
        // BuildCharacter builds the creator before this picker, so this re-tints that preview with
        // the corrected outfit.
        if (_previewModel != null) Creature.TintOutfit(_previewModel, Settings.Current.Outfit);
        var picker = new OutfitPicker(Settings.Current.Outfit);
        // Each change saves the outfit and re-tints the current preview model.
        picker.Changed += look =>
        {
            Settings.Current.Outfit = look;
            Settings.Save();
            if (_previewModel != null) Creature.TintOutfit(_previewModel, look);
        };
        parent.AddChild(picker);
    }

    private static LineEdit Field(Container parent, string label, string value)
    {
        var l = new Label { Text = label };
        l.AddThemeColorOverride("font_color", new Color(0.95f, 0.9f, 0.8f, 1f));
        l.AddThemeColorOverride("font_outline_color", Colors.Black);
        l.AddThemeConstantOverride("outline_size", 4);
        parent.AddChild(l);
        // Text over 40 characters is cut. Callers such as BuildCharacter lower this limit.
        var field = new LineEdit { Text = value, MaxLength = 40, CustomMinimumSize = new Vector2(0, 38) };
        field.AddThemeFontSizeOverride("font_size", 18);
        parent.AddChild(field);
        return field;
    }

    private static Button MenuButton(Container parent, string text)
    {
        var b = new Button { Text = text, CustomMinimumSize = new Vector2(0, 46) };
        b.AddThemeFontSizeOverride("font_size", 20);
        parent.AddChild(b);
        // When UiKit is available, the theme styles the button. Otherwise it is removed, given
        // flat brown and gold boxes and colours, and added back at the end of the parent.
        if (UiKit.Available) return b;
        parent.RemoveChild(b);
        var normal = new StyleBoxFlat
        {
            BgColor = new Color(0.2f, 0.12f, 0.06f, 0.9f),
            BorderColor = Gold with { A = 0.8f },
            BorderWidthTop = 2, BorderWidthBottom = 2, BorderWidthLeft = 2, BorderWidthRight = 2,
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
        };
        var hover = (StyleBoxFlat)normal.Duplicate();
        hover.BgColor = new Color(0.35f, 0.2f, 0.08f, 0.95f);
        b.AddThemeStyleboxOverride("normal", normal);
        b.AddThemeStyleboxOverride("hover", hover);
        // Pressed reuses the hover box, so a press looks like hover.
        b.AddThemeStyleboxOverride("pressed", hover);
        b.AddThemeColorOverride("font_color", Gold);
        b.AddThemeColorOverride("font_hover_color", new Color(1f, 0.95f, 0.75f, 1f));
        parent.AddChild(b);
        return b;
    }

    /// <summary>Abre el editor de mapas.</summary>
    private void OpenEditor() => GetTree().ChangeSceneToFile("res://scenes/Editor.tscn");

    /// <summary>Si algún argumento del usuario empieza por el prefijo.</summary>
    private static bool HasArgPrefix(string prefix)
    {
        foreach (string a in OS.GetCmdlineUserArgs())
            if (a.StartsWith(prefix)) return true;
        return false;
    }

    /// <summary>
    /// Used directly by the shortcuts in _Ready, and by Start after it has saved the session
    /// values.
    /// </summary>
    private void EnterGame() => GetTree().ChangeSceneToFile(MainScene);

    /// <summary>Entra al juego: en línea, con el servidor recordado o, si no
    /// hay, el oficial; sin conexión, sin servidor.</summary>
    private void Start(bool online)
    {
        // A blank name becomes "Aventurero", both in the session and as the saved last name.
        if (GameSession.PlayerName.Trim().Length == 0)
            GameSession.PlayerName = "Aventurero";
        string remembered = GameSession.Server;
        // Online play uses the session server, or the official constant when that is blank.
        // Offline sets it to null, so the game starts without a server.
        GameSession.Server = online ? (string.IsNullOrWhiteSpace(remembered) ? OfficialServer : remembered) : null;
        Settings.Current.LastName = GameSession.PlayerName;
        // The last server is saved only online, so offline play keeps the one saved before.
        if (online) Settings.Current.LastServer = GameSession.Server;
        Settings.Save();
        EnterGame();
    }
}
