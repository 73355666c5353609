using System.Linq;
using Godot;
using Elderfalls.Shared;

namespace JuegoMmo;

/// <summary>
/// The player's spell book — the conjura list from old Tibia's Y view: every spell's name
/// and incantation, its mana cost, and whether the character has reached its level and
/// vocation. Clicking one casts it through the same `Player.Say` path as typing, so this
/// panel can never disagree with the server.
/// </summary>
public partial class SpellsPanel : PanelContainer
{
    private VBoxContainer _list = null!;

    // The board is rebuilt only when what it shows changes: the panel repaints while open,
    // but the command list is stable, so rebuilding every frame would churn for nothing.
    private (int Level, Vocation Vocation)? _built;

    public override void _Ready()
    {
        Visible = false;
        AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
        MouseFilter = MouseFilterEnum.Stop; // clicks must not reach the world behind it
        CustomMinimumSize = new Vector2(300, 0);

        var box = new VBoxContainer();
        AddChild(box);
        _list = new VBoxContainer();
        _list.AddThemeConstantOverride("separation", 4);
        box.AddChild(WindowChrome.Header("hechizos", "Hechizos", _list, () => Visible = false, "Cerrar"));
        box.AddChild(_list);
    }

    public override void _Process(double delta)
    {
        if (!Visible || GetTree().GetFirstNodeInGroup("player") is not Player p) return;
        var key = (p.Level, p.Sheet.Vocation);
        // _built stays null until the first build, so opening the panel always builds once. A
        // level or vocation change while hidden rebuilds on the next open.
        if (_built == key) return;
        _built = key;

        // QueueFree removes the old rows at frame end, so old and new rows are both children until
        // then.
        foreach (Node child in _list.GetChildren())
            child.QueueFree();

        var all = Spells.All;
        var usable = all.Where(s => s.Vocations.Length == 0 || s.Vocations.Contains(p.Sheet.Vocation))
            .OrderBy(s => s.Level).ToList();
        // This filter is the exact negation of the one above, so each spell lands in exactly one
        // group. An empty Vocations list means every vocation may cast it.
        var others = all.Where(s => !(s.Vocations.Length == 0 || s.Vocations.Contains(p.Sheet.Vocation)))
            .OrderBy(s => s.Level).ToList();

        foreach (SpellDef s in usable)
            _list.AddChild(Row(p, s));
        if (others.Count > 0)
        {
            _list.AddChild(new HSeparator());
            _list.AddChild(Label("De otras vocaciones", 11, Dim));
            foreach (SpellDef s in others)
                _list.AddChild(Row(p, s));
        }
    }

    /// <summary>
    /// One board: an icon slot, the name and words, and the two facts a player acts on —
    /// how much mana, and why it is locked if it is. Clicking casts it; the same words
    /// typed to say would.
    /// </summary>
    private static Control Row(Player p, SpellDef s)
    {
        // Mana is passed as int.MaxValue so it never locks a row; only level and vocation do. The
        // gate's own result is only tested for null, and the label picks vocation over level when
        // both fail.
        string why = Spells.CanCast(s, p.Level, p.Sheet.Vocation, int.MaxValue) is { } gate
            ? (s.Vocations.Length != 0 && !s.Vocations.Contains(p.Sheet.Vocation)
                ? $"Solo {Who(s)}"
                : $"Nivel {s.Level}")
            : null;

        var row = new Button
        {
            Flat = true,
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 46),
            TooltipText = why is null ? $"Clic para lanzarlo (o escribe «{s.Words}»)" : $"Aún no: {why.ToLowerInvariant()}",
            MouseDefaultCursorShape = why is null ? CursorShape.PointingHand : CursorShape.Arrow,
        };
        // Locked rows get no Pressed handler, so clicking them does nothing.
        if (why is null)
        {
            string words = s.Words;
            row.Pressed += () => p.Say(words);
        }

        // Every child ignores the mouse so clicks fall through to the Button underneath.
        var layout = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        layout.SetAnchorsPreset(LayoutPreset.FullRect);
        layout.AddThemeConstantOverride("separation", 8);
        row.AddChild(layout);

        layout.AddChild(new SpellIcon { Words = s.Words, Usable = why is null, CustomMinimumSize = new Vector2(42, 42), MouseFilter = MouseFilterEnum.Ignore });

        var texts = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        texts.AddThemeConstantOverride("separation", 0);
        layout.AddChild(texts);
        texts.AddChild(Label(s.Name, 13, why is null ? Colors.White : Dim));
        texts.AddChild(Label($"«{s.Words}»", 11, why is null ? Gold : Dim));
        texts.AddChild(Label($"{s.Mana} de maná · {(s.Vocations.Length == 0 ? "todas las vocaciones" : Who(s))}", 10, Dim));

        if (why is not null)
        {
            var lock_ = Label(why, 11, Locked);
            lock_.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            layout.AddChild(lock_);
        }
        return row;
    }

    /// <summary>
    /// A spell's icon, keyed by the spell's incantation, drawn over an inventory slot and
    /// greyed out while the spell is locked. An unmapped spell shows the empty slot.
    /// </summary>
    private partial class SpellIcon : Control
    {
        public string Words = "";
        public bool Usable;

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            if (!UiKit.DrawSlot(this, r, false))
                DrawRect(r, new Color(0.05f, 0.05f, 0.06f, 0.9f), true);
            if (SpellIcons.Get(Words) is { } tex)
                DrawTextureRect(tex, r.Grow(-Size.X * 0.14f), false, Usable ? Colors.White : new Color(0.38f, 0.38f, 0.4f, 1f));
        }
    }

    private static string Who(SpellDef s) =>
        string.Join(", ", s.Vocations.Select(v => Vocations.Get(v).Name.ToLowerInvariant()));

    private static Label Label(string text, int size, Color color)
    {
        var l = new Label { Text = text, MouseFilter = MouseFilterEnum.Ignore };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    private static readonly Color Gold = new(1f, 0.85f, 0.4f);
    private static readonly Color Dim = new(0.62f, 0.6f, 0.56f);
    private static readonly Color Locked = new(0.9f, 0.5f, 0.4f);
}
