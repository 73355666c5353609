using System;
using System.Collections.Generic;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo.Items;

public partial class InventoryPanel : PanelContainer
{
    public const int SlotSize = 40;
    private Player _player;
    /// <summary>
    /// Indexed by (int)Slot. Only the slots passed to Equip get a cell.
    /// </summary>
    private readonly ItemSlot[] _equip = new ItemSlot[Inventory.SlotCount];
    private StackSlot _arrows;
    private Label _stats;
    private Label _cap;
    private Label _compactStats;
    private Control _full;
    private Control _compact;
    private Button _fold;
    private readonly Button[] _modes = new Button[3];
    private Button _chase;
    public event Action BackpackClicked;

    public override void _Ready()
    {
        Visible = true;
        AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
        // Stop keeps clicks on the panel from passing through to what lies behind it.
        MouseFilter = MouseFilterEnum.Stop;
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 2);
        AddChild(root);
        // Barra de título: se arrastra para moverla, tiene el plegado y el
        // botón de cerrar (Ctrl+C la vuelve a abrir).
        var bar = new HBoxContainer();
        root.AddChild(bar);
        var title = MakeLabel("Personaje", 12, new Color(0.9f, 0.8f, 0.55f, 1));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        title.MouseFilter = MouseFilterEnum.Stop;
        title.MouseDefaultCursorShape = CursorShape.Move;
        title.GuiInput += e =>
        {
            if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
                WindowDrag.Begin(this, mb.GlobalPosition);
        };
        SetMeta("window_id", "personaje");
        bar.AddChild(title);
        _fold = new Button { Flat = true, FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(20, 0) };
        _fold.AddThemeFontSizeOverride("font_size", 12);
        // The narrow row being visible means folded, so this toggles.
        _fold.Pressed += () => Fold(!_compact.Visible);
        bar.AddChild(_fold);
        var close = new Button
        {
            Text = "×",
            Flat = true,
            FocusMode = FocusModeEnum.None,
            TooltipText = "Cerrar (Ctrl+C la vuelve a abrir)",
        };
        close.AddThemeFontSizeOverride("font_size", 12);
        // Only hides the panel. _Process keeps running, so the contents stay current while it is
        // closed.
        close.Pressed += () => Visible = false;
        bar.AddChild(close);

        // Dos presentaciones del mismo contenido, intercambiables al plegar: la
        // amplia con la rejilla de equipo y los botones de combate al lado, y la
        // estrecha, una sola fila que libera media pantalla.
        var wide = new HBoxContainer();
        wide.AddThemeConstantOverride("separation", 6);
        root.AddChild(wide);
        _full = wide;
        var narrow = new HBoxContainer { Visible = false };
        narrow.AddThemeConstantOverride("separation", 6);
        root.AddChild(narrow);
        _compact = narrow;

        ItemSlot Equip(Slot s)
        {
            var slot = new ItemSlot
            {
                CustomMinimumSize = Vector2.One * SlotSize,
                Placeholder = Elderfalls.Shared.Items.SlotName(s),
            };
            // Only the left click unequips. The right click does nothing here.
            slot.Clicked += right => { if (!right) _player?.Unequip(s); };
            _equip[(int)s] = slot;
            return slot;
        }
        // En la fila estrecha, la casilla de la mochila y, a un lado, todo el
        // resumen compacto del personaje.
        var backpackQuick = new BackpackSlot
        {
            CustomMinimumSize = Vector2.One * 30,
            TooltipText = "Mochila: clic para abrir tu inventario",
        };
        backpackQuick.Clicked += () => BackpackClicked?.Invoke();
        narrow.AddChild(backpackQuick);
        _compactStats = MakeLabel("", 10, new Color(0.8f, 0.8f, 0.8f, 1));
        _compactStats.VerticalAlignment = VerticalAlignment.Center;
        narrow.AddChild(_compactStats);
        var grid = new GridContainer { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        wide.AddChild(grid);

        // La rejilla de siempre, con la forma del equipo: amuleto, yelmo y
        // mochila arriba; armas a los lados del pecho; anillo, piernas y
        // flechas; abajo la capacidad y las botas.
        // La mochila se abre desde su casilla (clic derecho cierra todas las
        // ventanas y este clic las abre).
        var backpack = new BackpackSlot
        {
            CustomMinimumSize = Vector2.One * SlotSize,
            TooltipText = "Mochila: clic para abrir tu inventario",
        };
        backpack.Clicked += () => BackpackClicked?.Invoke();
        _arrows = new StackSlot { Kind = ItemKind.Ammo, CustomMinimumSize = Vector2.One * SlotSize };
        _cap = MakeLabel("", 10, new Color(0.85f, 0.85f, 0.85f, 1));
        _cap.HorizontalAlignment = HorizontalAlignment.Center;
        _cap.CustomMinimumSize = new Vector2(SlotSize, SlotSize);
        _cap.VerticalAlignment = VerticalAlignment.Center;

        // The grid fills row by row, three per row, so this order is the layout: 12 cells make 4
        // rows. The last cell is an empty spacer that completes the bottom row.
        foreach (Control s in new Control[]
        {
            Equip(Slot.Amulet), Equip(Slot.Helmet), backpack,
            Equip(Slot.Weapon), Equip(Slot.Armor), Equip(Slot.Shield),
            Equip(Slot.Ring), Equip(Slot.Legs), _arrows,
            _cap, Equip(Slot.Boots), new Control { CustomMinimumSize = Vector2.One * SlotSize },
        })
            grid.AddChild(s);
        // El modo de combate va al lado del equipo: tres botones de alternar
        // (solo uno pulsado), como el resto de indicadores del HUD.
        var sideBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        sideBox.AddThemeConstantOverride("separation", 3);
        wide.AddChild(sideBox);
        string[] names = { "Ataque", "Equilibrio", "Defensa" };
        string[] tips =
        {
            "Más daño (×1,2), menos defensa (×0,6)",
            "Ataque y defensa normales",
            "Menos daño (×0,6), más defensa (×1,8)",
        };
        for (var i = 0; i < 3; i++)
        {
            // Relies on FightMode values 0, 1 and 2 following the order of names and tips.
            var mode = (FightMode)i;
            var b = SideButton(names[i], tips[i]);
            // mode is declared inside the loop, so each lambda keeps its own value. Capturing i
            // would give 3 to every button.
            b.Pressed += () => _player?.SetFightMode(mode);
            _modes[i] = b;
            sideBox.AddChild(b);
        }
        // Perseguir al pegar: si está quitado, el golpe sale donde estás y se
        // pega al monstruo si se acerca. Es un criterio del cliente, como la IA.
        _chase = SideButton("Perseguir", "Al atacar, ir a por el monstruo (o quedarse quieto y pegarle si se acerca)");
        _chase.Pressed += () =>
        {
            Settings.Current.ChaseOnAttack = !Settings.Current.ChaseOnAttack;
            Settings.Save();
            if (_player != null)
                _player.Chasing = Settings.Current.ChaseOnAttack && _player.Target != null;
            RefreshModes();
        };
        sideBox.AddChild(_chase);
        _stats = MakeLabel("", 10, new Color(0.8f, 0.8f, 0.8f, 1));
        _stats.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        sideBox.AddChild(_stats);
        ItemIcons.Updated += Refresh;
        // save is false here so that loading the panel does not write the settings back.
        Fold(Settings.Current.Minimized.Contains("equipo_fijo"), false);
    }

    /// <summary>Pliega el equipo fijo a su fila de siempre y lo despliega en el
    /// sitio de antes. Lo recuerda entre sesiones, como las mochilas.</summary>
    private void Fold(bool folded, bool save = true)
    {
        _full.Visible = !folded;
        _compact.Visible = folded;
        _fold.Text = folded ? "+" : "–";
        _fold.TooltipText = folded ? "Desplegar el equipo" : "Plegar el equipo (más sitio para las ventanas)";
        if (!save) return;
        // Removing before adding keeps a single "equipo_fijo" entry however often the panel is
        // folded.
        Settings.Current.Minimized.Remove("equipo_fijo");
        if (folded) Settings.Current.Minimized.Add("equipo_fijo");
        Settings.Save();
    }

    /// <summary>Botón de alternar del panel lateral (modo de combate,
    /// perseguir), todos iguales y con el mismo aire que el resto del HUD.</summary>
    private static Button SideButton(string text, string tip)
    {
        var b = new Button
        {
            Text = text,
            ToggleMode = true,
            FocusMode = FocusModeEnum.None,
            TooltipText = tip,
            CustomMinimumSize = new Vector2(0, 24),
        };
        b.AddThemeFontSizeOverride("font_size", 10);
        return b;
    }

    public override void _ExitTree()
    {
        // Unhooks the static event; otherwise it would keep calling Refresh on a deleted panel.
        ItemIcons.Updated -= Refresh;
        // La conexión con el jugador va atada al panel: si se reconstruye el
        // HUD, lo contrario dejaba avisos a un panel ya borrado.
        if (_player != null)
        {
            _player.InventoryChanged -= Refresh;
            _player.SkillsChanged -= RefreshModes;
        }
    }

    public override void _Process(double delta)
    {
        // IsInstanceValid also catches a player node that was freed. The panel then looks the
        // player up again and hooks its events on the new instance. Until one exists, nothing
        // below runs.
        if (!IsInstanceValid(_player))
        {
            _player = GetTree().GetFirstNodeInGroup("player") as Player;
            if (_player == null) return;
            _player.InventoryChanged += Refresh;
            _player.SkillsChanged += RefreshModes;
            Refresh();
            RefreshModes();
        }
        // Arrows are polled every frame rather than taken from an event. Refresh runs only when
        // the count differs from the one shown last.
        if (_player.Sheet.Arrows != _lastArrows) Refresh();
    }

    /// <summary>Marca el modo de combate elegido y si se persigue al
    /// atacar.</summary>
    private void RefreshModes()
    {
        if (_player == null) return;
        for (var i = 0; i < 3; i++)
            _modes[i].SetPressedNoSignal(i == (int)_player.Sheet.FightMode);
        _chase.Text = Settings.Current.ChaseOnAttack ? "Perseguir" : "Quieto";
        _chase.SetPressedNoSignal(Settings.Current.ChaseOnAttack);
    }

    private void Refresh()
    {
        if (_player == null) return;
        var inv = _player.Inventory;
        // Starts at 1, so index 0 is never drawn here. Entries whose Slot got no Equip cell stay
        // null in _equip, and the ?. skips them.
        for (var i = 1; i < Inventory.SlotCount; i++)
            _equip[i]?.Show(inv.Equipped[i]);
        _lastArrows = _player.Sheet.Arrows;
        _arrows.Show(_lastArrows);
        // Capacity depends on the level, so it is recomputed on every refresh.
        _cap.Text = $"Cap\n{_player.Sheet.Capacity(_player.Level)}";
        _stats.Text = $"Atq {inv.Attack} · Def {inv.Defense} · Arm {inv.Armor}";
        _compactStats.Text = $"Atq {inv.Attack} · Def {inv.Defense} · Arm {inv.Armor}\nCap {_player.Sheet.Capacity(_player.Level)}";
    }

    internal static Label MakeLabel(string text, int size, Color color)
    {
        var l = new Label { Text = text };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    // Las piezas que no hay aún se ven pero apagadas, para que se sepa qué
    // irá en cada sitio.
    internal static ItemSlot ComingSoon(string name)
    {
        return new ItemSlot
        {
            CustomMinimumSize = Vector2.One * SlotSize,
            Placeholder = name,
            Modulate = new Color(1, 1, 1, 0.45f),
            TooltipText = name + " (próximamente)",
        };
    }

    /// <summary>
    /// Starts at -1 so the first comparison in _Process differs from any non-negative arrow count.
    /// </summary>
    private int _lastArrows = -1;
}

/// <summary>
/// Casilla de abrir la mochila (la del marco de piel del resumen).
/// </summary>
public partial class BackpackSlot : Control
{
    public event Action Clicked;

    public BackpackSlot()
    {
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _GuiInput(InputEvent e)
    {
        // Fires on release, for left or right. AcceptEvent keeps the click from reaching controls
        // underneath.
        if (e is InputEventMouseButton mb && !mb.Pressed
            && mb.ButtonIndex is MouseButton.Left or MouseButton.Right)
        {
            Clicked?.Invoke();
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        // La lámina del inventario (la sacola con piel), sobre la casilla del
        // HUD: es lo que se abrirá al pulsarla. Sin arte, la sacola de siempre.
        if (UiKit.Painted("10_Bag") is { } art && UiKit.DrawSlot(this, rect))
        {
            // Grow with a negative amount insets every side by 14% of the width. On a 40 px slot
            // that is 5.6 px per side, leaving 28.8 px for the art.
            DrawTextureRect(art, rect.Grow(-rect.Size.X * 0.14f), false);
            return;
        }
        DrawRect(rect, new Color(0.1f, 0.09f, 0.08f, 0.9f));
        DrawRect(rect, new Color(0.55f, 0.42f, 0.25f, 0.9f), false, 1f);
        // The bag is drawn with fixed pixel sizes around the centre; on a 40 px slot, c is (20,
        // 20).
        var c = Size / 2;
        var leather = new Color(0.55f, 0.33f, 0.18f, 1);
        DrawRect(new Rect2(c.X - 11, c.Y - 7, 22, 19), leather);
        DrawRect(new Rect2(c.X - 11, c.Y - 7, 22, 7), leather.Darkened(0.25f));
        DrawArc(c + new Vector2(0, -8), 6, Mathf.Pi, Mathf.Pi * 2, 8, leather.Darkened(0.3f), 2);
        DrawRect(new Rect2(c.X - 2, c.Y - 2, 4, 4), new Color(0.85f, 0.7f, 0.3f, 1));
    }
}
