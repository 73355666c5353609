using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Godot;
using JuegoMmo.Items;

namespace JuegoMmo;

/// <summary>
/// La tienda de un NPC: se abre cuando le dices «comerciar» (Npc.TradeOpened).
/// «Comprar» enseña lo que vende, con su precio: un clic lo compra.
/// «Vender» es el mercader comprando: el clic derecho en la mochila le vende el objeto,
/// y lo vendido hace poco se puede recomprar con un clic.
/// Se cierra al alejarte del NPC.
/// </summary>
public partial class TradeWindow : PanelContainer
{
    private const int SlotSize = 40;

    public static TradeWindow Instance { get; private set; }

    /// <summary>Con «Vender» abierto el mercader compra: la mochila vende con el clic derecho.</summary>
    public bool Buying => Visible && _selling;

    private Npc _npc;
    private Player _player;
    private bool _selling;
    private HBoxContainer _header;
    private Button _buy;
    private Button _sell;
    private VBoxContainer _list;
    private Label _hint;

    public override void _EnterTree()
    {
        Instance = this;
        Npc.TradeOpened += Open;
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
        Npc.TradeOpened -= Open;
        Watch(null);
    }

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 4);
        AddChild(root);
        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 4);
        _header = WindowChrome.Header("comercio", "Comercio", body, () => Visible = false, "Cerrar");
        root.AddChild(_header);
        root.AddChild(body);

        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 4);
        body.AddChild(tabs);
        _buy = Tab("Comprar", false);
        tabs.AddChild(_buy);
        _sell = Tab("Vender", true);
        tabs.AddChild(_sell);

        _list = new VBoxContainer();
        _list.AddThemeConstantOverride("separation", 3);
        body.AddChild(_list);

        _hint = InventoryPanel.MakeLabel("", 10, new Color(0.62f, 0.62f, 0.62f));
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _hint.CustomMinimumSize = new Vector2(200, 0);
        body.AddChild(_hint);
        WindowChrome.Manage(this);
    }

    /// <summary>Pestaña de alternar. Escucha Pressed (no Toggled): la demo emite la señal sin ratón.</summary>
    private Button Tab(string text, bool selling)
    {
        var b = new Button
        {
            Text = text,
            ToggleMode = true,
            FocusMode = FocusModeEnum.None,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        b.AddThemeFontSizeOverride("font_size", 12);
        b.Pressed += () => SetSelling(selling);
        return b;
    }

    /// <summary>Lo que el NPC vende en su tienda: sus ofertas sin vocaciones, barcos ni runas,
    /// que se piden hablando (como en Npc.HasTrade).</summary>
    private IEnumerable<(string name, int price, string id)> Offers() =>
        _npc == null ? Enumerable.Empty<(string, int, string)>()
            : _npc.Offers.Values.Distinct().Where(o =>
                !o.id.StartsWith("vocation:") && !o.id.StartsWith("travel:") && !o.id.StartsWith("rune:"));

    private void Open(Npc npc)
    {
        _npc = npc;
        Watch(GetTree().GetFirstNodeInGroup("player") as Player);
        WindowChrome.Title(_header).Text = "Comercio · " + npc.DisplayName;
        _buy.Visible = Offers().Any();
        _sell.Visible = npc.BuysItems;
        Visible = true;
        // Quien solo compra («Enséñame lo que traes») abre directamente en «Vender».
        SetSelling(!_buy.Visible);
    }

    private void SetSelling(bool selling)
    {
        _selling = selling && _npc is { BuysItems: true };
        _buy.SetPressedNoSignal(!_selling);
        _sell.SetPressedNoSignal(_selling);
        Refresh();
    }

    /// <summary>Sigue al jugador: lo recomprable cambia con cada venta.</summary>
    private void Watch(Player player)
    {
        if (_player == player) return;
        if (_player != null && GodotObject.IsInstanceValid(_player)) _player.BuybackChanged -= Refresh;
        _player = player;
        if (_player != null) _player.BuybackChanged += Refresh;
    }

    private void Refresh()
    {
        foreach (Node n in _list.GetChildren())
        {
            _list.RemoveChild(n);
            n.QueueFree();
        }
        if (_npc == null || _player == null) return;
        if (!_selling)
        {
            foreach (var (name, price, id) in Offers())
                _list.AddChild(Row(id, name, $"{name} · {price} de oro", () => Buy(name, price, id)));
            _hint.Text = "Clic en un objeto: comprarlo.";
        }
        else
        {
            var entries = _player.Buyback.Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                int index = i;
                var (item, price) = entries[i];
                string name = Elderfalls.Shared.Items.Get(item)?.Name ?? item;
                _list.AddChild(Row(item, name, $"{name} · recomprar por {price} de oro", () => _player?.BuyBack(index)));
            }
            _hint.Text = entries.Count == 0
                ? "Clic derecho en la mochila: vender."
                : "Clic derecho en la mochila: vender. Clic en lo vendido: recomprarlo.";
        }
        ResetSize();
    }

    /// <summary>Una línea: la ranura del objeto (con su ficha) y su precio; el clic en la ranura la usa.</summary>
    private static HBoxContainer Row(string item, string name, string text, Action click)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        var slot = new ItemSlot { CustomMinimumSize = Vector2.One * SlotSize, Placeholder = name };
        slot.Show(item);
        slot.Clicked += _ => click();
        row.AddChild(slot);
        Label label = InventoryPanel.MakeLabel(text, 12, new Color(0.85f, 0.82f, 0.75f));
        label.VerticalAlignment = VerticalAlignment.Center;
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(label);
        return row;
    }

    /// <summary>Compra por el Player (que comprueba oro y sitio); sin conexión, si se pagó, lo apunta.</summary>
    private void Buy(string name, int price, string id)
    {
        if (_player == null) return;
        int gold = _player.Gold;
        _player.Buy(id, price);
        if (_player.Gold < gold)
            GameLog.Post($"Has comprado {name} por {price} de oro.", GameLog.Loot);
    }

    // Alejarse del NPC cierra la tienda, igual que él deja de escucharte.
    public override void _Process(double delta)
    {
        if (!Visible) return;
        if (_npc == null || !GodotObject.IsInstanceValid(_npc)
            || _player == null || !GodotObject.IsInstanceValid(_player) || _player.Floor != _npc.Floor
            || Mathf.Max(Mathf.Abs(_player.Tile.X - _npc.Tile.X), Mathf.Abs(_player.Tile.Y - _npc.Tile.Y)) > _npc.HearingRange)
            Visible = false;
    }
}
