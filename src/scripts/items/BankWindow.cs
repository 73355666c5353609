/*
 * Shows a bank panel with a gold balance, an amount box with deposit and withdraw buttons, and a
 * grid of stored-item slots. Every button press, slot click and bag drop is sent as a BankAction
 * request on the current player. The panel only redraws when Show is called with the gold balance
 * and the item list. The window is built once in _Ready and starts hidden. While it is open,
 * _Process checks twice a second whether the player is still near a bank and hides the window if
 * not.
 */
using System;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo.Items;

/// <summary>
/// The bank window: gold deposits and withdrawals, and a grid of stored items.
/// What is kept here is never lost and can be collected in any city.
/// </summary>
public partial class BankWindow : PanelContainer
{
  private const int Columns = 6;

  private HBoxContainer _header;
  private Label _balance;
  private SpinBox _amount;
  /// <summary>
  /// There is one slot per bank capacity entry. Show fills them in order and clears any slot past
  /// the end of the item list.
  /// </summary>
  private readonly ItemSlot[] _slots = new ItemSlot[Bank.Capacity];

  public static BankWindow Instance { get; private set; }

  public override void _EnterTree()
  {
    Instance = this;
  }

  public override void _ExitTree()
  {
    // Instance is only cleared if it still points to this window, so a window that registered
    // later keeps its handle.
    if(Instance == this)
      Instance = null;
  }

  /// <summary>
  /// Returns null when no node is in the "player" group or that node is not a Player, which is why
  /// every caller uses ?.
  /// </summary>
  private static Player CurrentPlayer(Node from)
    => from.GetTree().GetFirstNodeInGroup("player") as Player;

  public override void _Ready()
  {
    AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
    MouseFilter = MouseFilterEnum.Stop;
    Visible = false;
    VBoxContainer root = new();
    root.AddThemeConstantOverride("separation", 6);
    AddChild(root);
    VBoxContainer body = new();
    body.AddThemeConstantOverride("separation", 6);
    _header = WindowChrome.Header("banco", "Banco del Relé", body, () => Visible = false, "Cerrar");
    root.AddChild(_header);
    root.AddChild(body);
    _balance = InventoryPanel.MakeLabel("", 13, new Color(1, 0.85f, 0.45f));
    body.AddChild(_balance);
    HBoxContainer money = new();
    money.AddThemeConstantOverride("separation", 4);
    body.AddChild(money);
    _amount = new SpinBox { MinValue = 1, MaxValue = 9999999, Step = 1, Value = 1, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Suffix = "oro" };
    money.AddChild(_amount);
    money.AddChild(GoldButton("Ingresar", "putgold"));
    money.AddChild(GoldButton("Sacar", "takegold"));
    GridContainer grid = new() { Columns = Columns };
    grid.AddThemeConstantOverride("h_separation", 3);
    grid.AddThemeConstantOverride("v_separation", 3);
    body.AddChild(grid);
    for(int i = 0; i < _slots.Length; i++)
    {
      // The index is copied for each slot because a for-loop variable is shared, and every click
      // handler would otherwise see the final value.
      int index = i;
      ItemSlot slot = new() { CustomMinimumSize = Vector2.One * InventoryPanel.SlotSize };
      slot.Clicked += _ =>
      {
        CurrentPlayer(this)?.BankAction("take", index);
      };
      _slots[i] = slot;
      grid.AddChild(slot);
    }
    Label hint = InventoryPanel.MakeLabel("Guardar: clic derecho en la mochila o arrástralo aquí. Sacar: clic en el objeto. Lo del banco no se pierde nunca, y lo recoges en cualquier ciudad.", 10, new Color(0.62f, 0.62f, 0.62f));
    hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
    hint.CustomMinimumSize = new Vector2(258, 0);
    body.AddChild(hint);
  }

  private Button GoldButton(string text, string action)
  {
    Button button = new() { Text = text, FocusMode = FocusModeEnum.None };
    button.AddThemeFontSizeOverride("font_size", 12);
    // Gold actions pass -1 as the slot and the spin box value cut to an int. For example, a value
    // of 250 on "Sacar" sends ("takegold", -1, 250).
    button.Pressed += () => CurrentPlayer(this)?.BankAction(action, -1, (int)_amount.Value);
    return button;
  }

  public void Show(int gold, string[] items)
  {
    // This is read before Visible is set, so the amount prefill and the vault sound happen on the
    // first Show and not on later refreshes.
    bool opening = !Visible;
    Visible = true;
    _balance.Text = $"En tu cuenta: {gold} de oro";
    for(int i = 0; i < _slots.Length; i++)
      _slots[i].Show(i < items.Length ? items[i] : null);
    // The title shows the stored item count over the slot count, for example 4 items in 12 slots
    // gives "cámara 4/12".
    WindowChrome.Title(_header).Text = $"Banco del Relé · cámara {items.Length}/{_slots.Length}";
    if(opening)
    {
      Player player = CurrentPlayer(this);
      // The amount box is prefilled with the player's whole gold only when it is positive.
      // Otherwise the previous value stays.
      if(player != null && player.Gold > 0)
        _amount.Value = player.Gold;
      Sfx.Play("vault");
    }
    // Shrinks the panel back to fit its content after the labels change.
    ResetSize();
  }

  // Walking away from the bank closes the window.
  private double _check;

  public override void _Process(double delta)
  {
    // _check only counts down while the window is visible. The distance check runs once it reaches
    // zero or below, then waits 0.5 seconds.
    if(!Visible || (_check -= delta) > 0)
      return;
    _check = 0.5;
    Player player = CurrentPlayer(this);
    if(player != null && !Bank.Near(player.World.Map, player.Tile.X, player.Tile.Y, player.Floor))
      Visible = false;
  }

  // Items dragged from the bag are stored; taking one out is a click.
  public override bool _CanDropData(Vector2 atPosition, Variant data)
    => data.AsString().StartsWith("bag:");

  public override void _DropData(Vector2 atPosition, Variant data)
  {
    // Drops out the "bag:" prefix, so "bag:7" stores bag slot 7. A payload that is not a number is
    // ignored.
    if(int.TryParse(data.AsString()[4..], out int slot))
      CurrentPlayer(this)?.BankAction("put", slot);
  }
}
