/*
 * Shows the hired companion in a window that starts hidden. With no valid helper it offers a hire
 * button; otherwise it shows a countdown label and quick-order buttons. The contents are rebuilt
 * whenever Helper.Changed fires, with the handler subscribed in _Ready and removed in _ExitTree.
 * The countdown refreshes twice a second, and only while the panel is visible.
 */
using Godot;

namespace JuegoMmo;

/// <summary>El compañero: estado, tiempo y órdenes rápidas. Escribible: «eco, luz».</summary>
public partial class HelperPanel : PanelContainer
{
    VBoxContainer _body;
    Label _time;
    /// <summary>
    /// Seconds until the next time-label refresh. It starts at 0, so the first visible frame
    /// refreshes at once.
    /// </summary>
    double _tick;

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Hud.Panel());
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        CustomMinimumSize = new Vector2(260, 0);
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 4);
        AddChild(root);
        _body = new VBoxContainer();
        _body.AddThemeConstantOverride("separation", 6);
        root.AddChild(WindowChrome.Header("ayudante", "Ayudante", _body, () => Visible = false));
        root.AddChild(_body);
        Helper.Changed += OnChanged;
        Rebuild();
    }

    public override void _ExitTree()
    {
        Helper.Changed -= OnChanged;
    }

    void OnChanged()
    {
        // The rebuild is deferred to idle time instead of running inside the code that raised
        // Changed.
        Callable.From(Rebuild).CallDeferred();
    }

    void Rebuild()
    {
        // QueueFree removes the old children at the end of the frame. _time is cleared so
        // UpdateTime stops writing to a label that is being freed and does nothing in the hire
        // view.
        foreach (var child in _body.GetChildren()) child.QueueFree();
        _time = null;
        var h = Helper.Current;
        // IsInstanceValid also treats an already freed helper node as absent, so the hire view is
        // shown in that case too.
        if (h == null || !GodotObject.IsInstanceValid(h))
        {
            _body.AddChild(Text("Eco te acompaña 8 minutos: te sigue, pega a lo que te pega, te da luz y te cura cuando se lo pides. Se le atraviesa: nunca te bloquea en un pasillo.", 11, Soft));
            _body.AddChild(Button("Contratar a Eco · 60 de oro", () =>
            {
                // Hiring needs the player node; if the first node in group "player" is not a
                // Player, the click does nothing.
                if (GetTree().GetFirstNodeInGroup("player") is Player player)
                    Helper.Hire(player);
            }));
            return;
        }
        _time = Text("", 12, Cyan);
        _body.AddChild(_time);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        (string label, string words)[] orders = { ("Luz", "luz"), ("Curar", "curar"), ("Atacar", "atacar"), ("Sígueme", "sígueme") };
        foreach (var order in orders)
        {
            // The foreach variable is fresh on each iteration, so each button captures its own
            // order and has the player say that order's word.
            row.AddChild(Button(order.label, () => (GetTree().GetFirstNodeInGroup("player") as Player)?.Say(order.words)));
        }
        _body.AddChild(row);
        _body.AddChild(Text("También puedes escribírselo en el chat.", 10, Gray));
        UpdateTime();
    }

    public override void _Process(double delta)
    {
        // While hidden, the method returns before decrementing, so the countdown pauses and the
        // label only updates when it can be seen.
        if (!Visible || (_tick -= delta) > 0) return;
        _tick = 0.5;
        UpdateTime();
    }

    void UpdateTime()
    {
        if (_time == null) return;
        var h = Helper.Current;
        if (h == null || !GodotObject.IsInstanceValid(h)) return;
        var left = System.TimeSpan.FromSeconds(h.SecondsLeft);
        // The m\:ss format prints minutes and zero-padded seconds, so 125 seconds left shows as
        // "2:05".
        _time.Text = $"Eco está contigo · le quedan {left:m\\:ss}";
    }

    static Label Text(string text, int size, Godot.Color color)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(240, 0) };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    static Button Button(string text, System.Action act)
    {
        var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        button.AddThemeFontSizeOverride("font_size", 11);
        button.Pressed += act;
        return button;
    }

    static readonly Godot.Color Cyan = new(0.5f, 0.9f, 1f);
    static readonly Godot.Color Soft = new(0.78f, 0.78f, 0.74f);
    static readonly Godot.Color Gray = new(0.55f, 0.55f, 0.55f);
}
