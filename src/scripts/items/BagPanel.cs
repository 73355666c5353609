using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo.Items;

/// <summary>
/// La mochila ITEM A ITEM (modelo MU / Minecraft): N ranuras con objetos sueltos, sin
/// pilas. Lo que recibes ocupa su sitio y se queda (aunque sea una poción o una pieza
/// de un tipo que ya tienes). Ranura fija: los objetos no se reordenan solos.
/// Clic izquierdo = equipar/usar · clic derecho = vender.
/// </summary>
public partial class BagPanel : PanelContainer
{
    private Player? _player;
    private readonly ItemSlot[] _bag = new ItemSlot[Inventory.Capacity];
    private StackSlot _coins = null!;
    private StackSlot _potions = null!;
    private StackSlot _arrows = null!;
    /// <summary>
    /// -1 never equals a real count, so the first check in _Process always refreshes.
    /// </summary>
    private int _arrowCount = -1;
    private GridContainer _grid = null!;
    private readonly List<StackSlot> _food = new();
    private string _foodKey = "";
    private Label _title = null!;
    private Label _hint = null!;
    private int _gold = -1;
    private int _potionCount = -1;

    public override void _Ready()
    {
        Visible = true;
        AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
        MouseFilter = MouseFilterEnum.Stop;
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 4);
        AddChild(root);

        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 4);
        // Cabecera con ICONO (no un rectángulo brillante) y la X cerrando la ventana.
        HBoxContainer head = WindowChrome.Header("mochila", "Mochila", content,
            () => Visible = false, "Cerrar (F3)");
        _title = WindowChrome.Title(head);
        root.AddChild(head);
        root.AddChild(content);

        _grid = new GridContainer { Columns = 5 };
        _grid.AddThemeConstantOverride("h_separation", 3);
        _grid.AddThemeConstantOverride("v_separation", 3);
        content.AddChild(_grid);

        // Monedas y pociones fijan sus ranuras propias (no pueden quedar en medio).
        _coins = new StackSlot { Kind = StackSlot.Coins, CustomMinimumSize = Vector2.One * InventoryPanel.SlotSize };
        _grid.AddChild(_coins);

        _potions = new StackSlot { Kind = StackSlot.Potions, CustomMinimumSize = Vector2.One * InventoryPanel.SlotSize };
        _potions.Clicked += () => _player?.DrinkPotion();
        _grid.AddChild(_potions);

        // Munición: las flechas son un stack en su ranura — como las monedas y
        // pociones — y NO son un ÍTEM: no ocupan ninguna de las ranuras de objetos.
        _arrows = new StackSlot { Kind = StackSlot.ArrowsKind, CustomMinimumSize = Vector2.One * InventoryPanel.SlotSize, Visible = false };
        _grid.AddChild(_arrows);

        // Las ranuras de objetos. Cada una lleva su origen ("bag:N") para arrastrarla.
        //  - Clic derecho con el BANCO abierto: GUARDA la ranura.
        //  - Clic derecho si no: VENDE el objeto (suena a monedas junto a un mercader).
        //  - Clic izquierdo: EQUIPAR.
        for (int i = 0; i < _bag.Length; i++)
        {
            // A for-loop variable is shared by all the lambdas, so each slot keeps its own copy.
            int index = i;
            var slot = new ItemSlot { CustomMinimumSize = Vector2.One * InventoryPanel.SlotSize, DragData = "bag:" + i };
            slot.Clicked += right =>
            {
                BankWindow? bank = BankWindow.Instance;
                // While the bank window is open, a right click deposits instead of selling.
                if (right && bank is not null && bank.Visible)
                {
                    _player?.BankAction("put", index, 0);
                    return;
                }
                if (right)
                {
                    _player?.Sell(index);
                    // The coin sound plays only when a trade window is buying.
                    if (TradeWindow.Instance?.Buying == true) Sfx.Play("coins");
                }
                else _player?.Equip(index);
            };
            _bag[i] = slot;
            _grid.AddChild(slot);
        }

        // Sin avisitos: la ventana es pura ORGANIZACIÓN, y el clic derecho ya se explica
        // solo — VENDE el objeto. La única instrucción que queda es dónde hay algo que
        // vender (en un mercader), que no se ve con los ojos — y poco más.
        _hint = InventoryPanel.MakeLabel("", 10, new Color(0.6f, 0.6f, 0.6f));
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(_hint);
    }

    public override void _EnterTree() => ItemIcons.Updated += Refresh;
    public override void _ExitTree()
    {
        ItemIcons.Updated -= Refresh;
        // The subscription is removed so a freed panel is not called back.
        if (_player is not null) _player.InventoryChanged -= Refresh;
        _player = null;
    }

    public override void _Process(double delta)
    {
        // The player is looked up again when there is none or the old one was freed. Each newly
        // found player gets one subscription and an immediate refresh.
        if (_player is null || !GodotObject.IsInstanceValid(_player))
        {
            _player = GetTree().GetFirstNodeInGroup("player") as Player;
            if (_player is null) return;
            _player.InventoryChanged += Refresh;
            Refresh();
        }
        // Lo de la comida se descubre sin evento: refrescar si ha cambiado la cuenta.
        if (_player.Gold != _gold || _player.Potions != _potionCount ||
            FoodKey() != _foodKey || _player.Sheet.Arrows != _arrowCount)
            Refresh();
    }

    private string FoodKey() => _player is null ? ""
        : string.Join(",", _player.Sheet.Food.OrderBy(f => f.Key).Select(f => $"{f.Key}{f.Value}"));

    /// <summary>
    /// La comida en SU ranura, aparte de las de objetos (como monedas y pociones).
    /// Clic la come. Sin evento propio: la sigue el vigilante del propio panel, como
    /// monedas y pociones.
    /// </summary>
    private void RefreshFood()
    {
        if (_player is null) return;
        _foodKey = FoodKey();
        // Solo cuenta la que queda — comer a 0 deja sitio libre para otra.
        var list = _player.Sheet.Food.Where(f => f.Value > 0).OrderBy(f => f.Key).ToList();
        // Food slots only ever grow in number. Extra ones are hidden below rather than removed.
        while (_food.Count < list.Count)
        {
            var s = new StackSlot { Kind = StackSlot.FoodKind, CustomMinimumSize = Vector2.One * InventoryPanel.SlotSize };
            // A hidden slot may keep an empty id, and clicking it does nothing.
            s.Clicked += () => { if (s.FoodId.Length > 0) _player?.Eat(s.FoodId); };
            _grid.AddChild(s);
            // La comida va en las PRIMERAS ranuras (junto al oro, las pociones y las
            // flechas), antes de los objetos.
            _grid.MoveChild(s, 3 + _food.Count);
            _food.Add(s);
        }
        for (int i = 0; i < _food.Count; i++)
        {
            _food[i].Visible = i < list.Count;
            if (i < list.Count) { _food[i].FoodId = list[i].Key; _food[i].Show(list[i].Value); }
        }
    }

    private void Refresh()
    {
        if (_player is null) return;
        Inventory inv = _player.Inventory;

        // ¡Las ranuras vacías se QUEDAN vacías! Cada objeto se dibuja en SU ranura —
        // los huecos son huecos —, como Minecraft, y así se puede recolocar con
        // arrastrar y soltar.
        for (int i = 0; i < _bag.Length; i++)
            _bag[i].Show(i < inv.Bag.Count ? inv.Bag[i] : null);

        _gold = _player.Gold;
        _potionCount = _player.Potions;
        _coins.Show(_gold);
        _potions.Show(_potionCount);
        _arrowCount = _player.Sheet.Arrows;
        // La munición solo aparece cuando sirve — con el arco equipado (o algunas aún
        // guardadas: no se esconden si te caen flechas sin él).
        _arrows.Visible = _arrowCount > 0
            || _player.Inventory.ItemAt(Slot.Weapon) is { UsesArrows: true };
        _arrows.Show(_arrowCount);
        RefreshFood();

        _title.Text = $"Mochila ({inv.Bag.Count}/{Inventory.Capacity})";
        _hint.Text = _player.NearBuyer()
            ? "Clic: equipar · Clic derecho: VENDER"
            : "Clic: equipar · Clic derecho: vender (junto a un mercader)";
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.F3 })
            Visible = !Visible;
    }
}
