/*
 * Builds a paged welcome tutorial panel entirely in code and shows it at most once per character.
 * `_Ready` creates the frame, labels, image and navigation buttons and leaves the panel hidden.
 * `Show` fills those controls from the static `Pages` table by index, and the buttons either move
 * that index or hide the panel. `_Process` polls until a node in the "player" group appears, then
 * checks the pending destiny quest and a per-character hint file. If the window is due, it appends
 * a marker to that file and calls `Open` after a 1.2-second timer.
 */
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo;

/// <summary>
/// Ventana de bienvenida de Elderfalls: se abre una sola vez por personaje
/// mientras la misión del Destino sigue pendiente.
/// </summary>
public partial class WelcomeWindow : PanelContainer
{
    private sealed record Page(string Title, string Text, string Image);

    /// <summary>
    /// Array order is display order, and the last entry turns the Next button into the finishing
    /// button.
    /// </summary>
    private static readonly Page[] Pages =
    {
        new("Bienvenido a Elderfalls",
            "Estás en la Isla del Destino: el sueño de tu cápsula, justo antes de despertar. Aquí todo aventurero elige su futuro. Eira, la guardiana, te espera a tu lado: haz clic derecho sobre ella. Luego sigue el camino hacia el norte.",
            "destino_camino"),
        new("Cuatro guías, cuatro sendas",
            "En la plaza del altar empiezan cuatro sendas, cada una con su guía:\n· Paladín: arco y flechas, ataca desde lejos.\n· Hechicero: varita de fuego.\n· Druida: vara de hielo.\n· Caballero: lanza y escudo, en primera línea.\nHaz clic derecho sobre un guía para que te cuente su senda.",
            "destino_guia"),
        new("Abre UN cofre",
            "Delante de cada guía hay un cofre que brilla sobre su pedestal: dentro está el arma de esa senda. Elige bien: solo puedes abrir uno. Clic derecho sobre él para abrirlo y luego clic en el arma de tu mochila para empuñarla.",
            "destino_cofre"),
        new("Empieza tu aventura",
            "Al final de tu senda, entre dos braseros, hay un portal. Písalo y despertarás en el templo de Alba. Allí Lira, la guía, te contará qué hacer. A nivel 8, el Oráculo te dará tu vocación para siempre.",
            "destino_portal"),
        new("Controles básicos",
            "Andar: flechas, WASD o clic en el suelo.\nClic derecho: hablar, atacar, abrir, usar.\nF1: poción de vida. Enter: chat.\nAbajo a la derecha, el micromenú: mochila, personaje, misiones, atuendo (Ctrl+T), ajustes…\n¿Perdido? Pulsa el botón «?» del micromenú.",
            "move"),
    };

    /// <summary>
    /// Index into `Pages`, kept in range by the clamp in `Show`.
    /// </summary>
    private int _page;
    private Label _title = null!;
    private Label _text = null!;
    private Label _count = null!;
    private TextureRect _image = null!;
    private Button _back = null!;
    private Button _next = null!;
    /// <summary>
    /// Once set, `_Process` returns immediately, so the one-time check runs only on the first frame
    /// the player is found.
    /// </summary>
    private Player? _player;

    public static WelcomeWindow? Instance { get; private set; }

    public override void _EnterTree() => Instance = this;
    public override void _ExitTree()
    {
        // Cleared only if still this instance, so a newer window that entered the tree first keeps
        // its reference.
        if (Instance == this) Instance = null;
    }

    public override void _Ready()
    {
        Visible = false;
        // Stop makes the panel consume mouse events, so clicks on it do not reach the game behind.
        MouseFilter = MouseFilterEnum.Stop;
        var frame = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.055f, 0.04f, 0.97f),
            BorderColor = new Color(1f, 0.82f, 0.4f, 0.8f),
            ShadowColor = new Color(0f, 0f, 0f, 0.55f),
            ShadowSize = 14,
        };
        frame.SetBorderWidthAll(2);
        frame.SetCornerRadiusAll(8);
        frame.SetContentMarginAll(16);
        // The themed box from `UiKit` wins, and the hand-built frame is used only when `Box`
        // returns null.
        AddThemeStyleboxOverride("panel", UiKit.Box("panel", 0.8f) ?? frame);
        CustomMinimumSize = new Vector2(560, 0);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 10);
        AddChild(root);

        _count = MakeLabel(12, new Color(1f, 0.82f, 0.4f));
        root.AddChild(_count);
        _title = MakeLabel(24, new Color(1f, 0.9f, 0.65f));
        root.AddChild(_title);

        // `IgnoreSize` with `KeepAspectCovered` makes every picture fill 528x250, cropping it
        // instead of resizing the rect.
        _image = new TextureRect
        {
            CustomMinimumSize = new Vector2(528, 250),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
        };
        root.AddChild(_image);

        _text = MakeLabel(15, new Color(0.9f, 0.88f, 0.84f));
        // A wrapping label needs a minimum width, otherwise it can collapse to almost nothing.
        _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _text.CustomMinimumSize = new Vector2(528, 0);
        root.AddChild(_text);

        var nav = new HBoxContainer();
        nav.AddThemeConstantOverride("separation", 8);
        root.AddChild(nav);

        var close = new Button { Text = "Cerrar", Flat = true, FocusMode = FocusModeEnum.None };
        close.AddThemeFontSizeOverride("font_size", 12);
        close.Pressed += () => Visible = false;
        nav.AddChild(close);

        // This expanding spacer pushes Back and Next to the right edge.
        nav.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });

        _back = Button("Anterior");
        // The clamp in `Show` keeps this at page 0 even if it fires on the first page.
        _back.Pressed += () => Show(_page - 1);
        nav.AddChild(_back);
        _next = Button("Siguiente");
        _next.Pressed += () =>
        {
            // On the last page Next closes the panel instead of advancing.
            if (_page + 1 >= Pages.Length) Visible = false;
            else Show(_page + 1);
        };
        nav.AddChild(_next);
    }

    private static Label MakeLabel(int size, Color color)
    {
        var l = new Label();
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    private static Button Button(string text)
    {
        var b = new Button { Text = text, FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(120, 36) };
        b.AddThemeFontSizeOverride("font_size", 15);
        return b;
    }

    public void Open() => Show(0);

    private void Show(int page)
    {
        // For example, `Show(5)` with five pages clamps to index 4.
        _page = Mathf.Clamp(page, 0, Pages.Length - 1);
        var p = Pages[_page];
        _count.Text = $"BIENVENIDA · {_page + 1} DE {Pages.Length}";
        _title.Text = p.Title;
        _text.Text = p.Text;
        string png = "res://assets/tutorial/" + p.Image + ".png";
        // A missing asset leaves a null texture, and the image row is then hidden so the text
        // moves up.
        _image.Texture = ResourceLoader.Exists(png) ? GD.Load<Texture2D>(png) : null;
        _image.Visible = _image.Texture != null;
        _back.Disabled = _page == 0;
        _next.Text = _page + 1 >= Pages.Length ? "¡A jugar!" : "Siguiente";
        Visible = true;
        // The panel shrinks to the new content, and centering is deferred until layout has updated
        // `Size`.
        ResetSize();
        CallDeferred(MethodName.Center);
    }

    private void Center()
    {
        var vp = GetViewportRect().Size;
        // For example, a 1280x720 viewport and a 560x500 panel give (360,110); `Floor` avoids
        // half-pixel positions.
        Position = ((vp - Size) / 2f).Floor();
    }

    public override void _Process(double delta)
    {
        if (_player != null) return;
        _player = GetTree().GetFirstNodeInGroup("player") as Player;
        if (_player == null) return;
        // While the demo runner is active, the window appears only with the --bienvenida user
        // argument.
        if (JuegoMmo.Dev.DemoRunner.Active && !System.Linq.Enumerable.Contains(OS.GetCmdlineUserArgs(), "--bienvenida"))
            return;
        // There is no welcome on maps without a `TempleX`, or once the destiny quest is no longer
        // pending.
        if (_player.World.Map.TempleX == null || !Destiny.Pending(_player.Sheet, _player.Level, _player.Experience)) return;
        string path = "user://pistas_" + _player.DisplayName.ToLowerInvariant() + ".txt";
        if (FileAccess.FileExists(path)
            && System.Linq.Enumerable.Contains(FileAccess.GetFileAsString(path).Split('\n'), "bienvenida")) return;
        if (!JuegoMmo.Dev.DemoRunner.Active)
        {
            // `ReadWrite` fails on a missing file, so `Write` creates it; `SeekEnd` makes
            // `StoreLine` append. No marker is written in demo mode.
            using var file = FileAccess.Open(path, FileAccess.ModeFlags.ReadWrite) ?? FileAccess.Open(path, FileAccess.ModeFlags.Write);
            if (file != null) { file.SeekEnd(); file.StoreLine("bienvenida"); }
        }
        // The marker is already written before the delay, so quitting during these 1.2 seconds
        // still counts as shown.
        GetTree().CreateTimer(1.2).Timeout += Open;
    }
}
