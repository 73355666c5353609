/*
 * Builds a hidden compendium panel with a searchable creature list on the left and, on the right,
 * the selected creature's stats and loot table. Controls are built once in _Ready. Each time the
 * panel becomes visible or the search text changes, Rebuild filters the creatures from
 * Rules.Monsters, keeps or replaces the selection, recreates the buttons and calls ShowLoot.
 * Select changes only the selection and highlight, without rebuilding the list. The _selected kind
 * links the list, the button highlight and the loot column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Godot;
using JuegoMmo.Items;

namespace JuegoMmo;

public partial class CompendiumWindow : PanelContainer
{
    private LineEdit _search = null!;
    private VBoxContainer _creatures = null!;
    private VBoxContainer _loot = null!;
    private Label _title = null!, _stats = null!;
    /// <summary>
    /// Key into Rules.Monsters for the selected creature, or null when the filtered list is empty.
    /// </summary>
    private string? _selected;

    static readonly Color Gold = new(1.0f, 0.85f, 0.40f), Dim = new(0.66f, 0.63f, 0.58f);

    public override void _Ready()
    {
        Visible = false;
        AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(620, 460);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 6);
        AddChild(root);

        var columns = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        root.AddChild(WindowChrome.Header("compendio", "Compendium", columns, () => Visible = false, "Cerrar"));

        _search = new LineEdit { PlaceholderText = "Search a creature or an item…", ClearButtonEnabled = true };
        _search.TextChanged += _ => Rebuild();
        root.AddChild(_search);
        root.AddChild(columns);
        columns.AddThemeConstantOverride("separation", 10);

        var list = new ScrollContainer { CustomMinimumSize = new Vector2(240, 380), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _creatures = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _creatures.AddThemeConstantOverride("separation", 3);
        list.AddChild(_creatures);
        columns.AddChild(list);

        var side = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _title = Label("", 17, Gold);
        _stats = Label("", 11, Dim);
        _stats.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        side.AddChild(_title); side.AddChild(_stats); side.AddChild(new HSeparator());
        var lootScroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _loot = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _loot.AddThemeConstantOverride("separation", 3);
        lootScroll.AddChild(_loot);
        side.AddChild(lootScroll);
        columns.AddChild(side);

        // The panel starts hidden, so the list is first filled when the window opens and is
        // refreshed on every later opening.
        VisibilityChanged += () => { if (Visible) Rebuild(); };
    }

    /// <summary>
    /// Dummy and passive monsters are left out. Buttons are ordered by ascending experience, with
    /// ties broken by max health.
    /// </summary>
    static IEnumerable<MonsterType> Creatures() =>
        Rules.Monsters.Values.Where(m => !m.Dummy && !m.Passive).OrderBy(m => m.Experience).ThenBy(m => m.MaxHealth);

    void Rebuild()
    {
        // An empty query matches every creature. Otherwise the match is a case-insensitive
        // substring test on the creature name or on any loot item's display name, so searching an
        // item lists every creature that drops it.
        var q = _search.Text.Trim().ToLowerInvariant();
        foreach (var child in _creatures.GetChildren()) child.QueueFree();
        var shown = Creatures()
            .Where(m => q.Length == 0 || m.Name.ToLowerInvariant().Contains(q)
                        || (m.Loot ?? Array.Empty<LootDef>()).Any(l => ItemName(l.Item).ToLowerInvariant().Contains(q)))
            .ToList();
        // The current selection is kept only if it survived the filter. Otherwise the first shown
        // creature is selected, or null when nothing matches, which ShowLoot renders as a blank
        // title and stats.
        if (_selected == null || shown.All(m => m.Kind != _selected)) _selected = shown.FirstOrDefault()?.Kind;

        foreach (var m in shown)
        {
            var kind = m.Kind;
            var button = new Button
            {
                Text = m.Name ?? "",
                Alignment = HorizontalAlignment.Left,
                ToggleMode = true,
                ButtonPressed = kind == _selected,
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(0, 30),
                TooltipText = $"{m.MaxHealth} HP · {m.Experience} XP",
            };
            button.AddThemeColorOverride("font_color", DangerColor(m));
            button.Pressed += () => Select(kind);
            _creatures.AddChild(button);
        }
        ShowLoot();
    }

    void Select(string kind)
    {
        _selected = kind;
        // Toggle-mode buttons keep their own pressed state, so every button is reset here to leave
        // only the chosen one pressed. Buttons are matched by their text against the creature's
        // Name, not by kind.
        foreach (var b in _creatures.GetChildren().OfType<Button>())
            b.ButtonPressed = b.Text == Rules.Monsters[kind].Name;
        ShowLoot();
    }

    void ShowLoot()
    {
        foreach (var child in _loot.GetChildren()) child.QueueFree();
        // TryGetValue also covers a selected kind that is no longer present in Rules.Monsters.
        if (_selected == null || !Rules.Monsters.TryGetValue(_selected, out var m))
        { _title.Text = ""; _stats.Text = ""; return; }

        _title.Text = m.Name;
        var immune = m.Immunities is { Length: > 0 } ? " · immune to " + string.Join(", ", m.Immunities) : "";
        _stats.Text = $"{m.MaxHealth} HP · {m.Experience} XP · up to {m.MaxGold} gold · armor {m.Armor}{immune}";

        // Drops are sorted by descending chance, so the likeliest ones come first.
        var loot = (m.Loot ?? Array.Empty<LootDef>()).OrderByDescending(l => l.Chance).ToList();
        if (loot.Count == 0) { _loot.AddChild(Label("Nothing worth carrying.", 12, Dim)); return; }
        foreach (var l in loot) _loot.AddChild(LootRow(l));
    }

    static Control LootRow(LootDef l)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);

        var icon = new ItemSlot { CustomMinimumSize = new Vector2(38, 38) };
        if (Elderfalls.Shared.Items.Get(l.Item) != null) icon.Show(l.Item);
        else icon.TooltipText = ItemName(l.Item);
        row.AddChild(icon);

        var texts = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        texts.AddThemeConstantOverride("separation", 0);
        var def = Elderfalls.Shared.Items.Get(l.Item);
        // Shows the drop range when Count is above one, so Count 3 gives " (1-3)". The name is
        // tinted by rarity when the item is defined and is white otherwise.
        var name = Label(ItemName(l.Item) + (l.Count > 1 ? $" (1-{l.Count})" : ""), 13,
            def != null ? Color.FromHtml(Elderfalls.Shared.Items.RarityColor(def.Rarity)) : Colors.White);
        texts.AddChild(name);
        var detail = def == null ? "Food"
            : Elderfalls.Shared.Items.RarityName(def.Rarity) + (def.Slot != Slot.None ? " · " + Elderfalls.Shared.Items.SlotName(def.Slot) : "")
              + (def.Value > 0 ? $" · {def.Value} gold" : "");
        texts.AddChild(Label(detail, 10, Dim));
        row.AddChild(texts);

        row.AddChild(Label(Chance(l.Chance), 12, Dim));
        return row;
    }

    /// <summary>
    /// Precision grows as the chance shrinks: 0.25 gives "25%", 0.035 gives "3.5%", 0.0042 gives
    /// "0.42%", and anything below 0.001 shows "very rare".
    /// </summary>
    static string Chance(float c) => c >= 0.1f ? $"{c * 100:0}%" : c >= 0.01f ? $"{c * 100:0.#}%" : c >= 0.001f ? $"{c * 100:0.##}%" : "very rare";

    static string ItemName(string item)
        => Elderfalls.Shared.Items.Get(item)?.Name ?? (Food.FromItem(item) is { } f ? Food.Get(f)?.Name ?? f : item);

    /// <summary>
    /// Colours creature names by experience band, with each upper bound exclusive. For example, 100
    /// XP is green, while exactly 400 XP falls past the blue band and is purple.
    /// </summary>
    static Color DangerColor(MonsterType m) => m.Experience switch
    {
        < 30 => new Color(0.75f, 0.75f, 0.75f),
        < 120 => new Color(0.40f, 0.85f, 0.40f),
        < 400 => new Color(0.45f, 0.65f, 1.00f),
        < 1500 => new Color(0.75f, 0.45f, 1.00f),
        _ => new Color(1.00f, 0.62f, 0.20f),
    };

    static Label Label(string text, int size, Color color)
    { var l = new Label { Text = text }; l.AddThemeFontSizeOverride("font_size", size); l.AddThemeColorOverride("font_color", color); return l; }
}
