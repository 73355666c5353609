using System;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo.Items;

/// <summary>
/// La ventana del botín tirado. Se ve mientras <see cref="GroundView"/> tenga un montón abierto y deja coger lo que hay.
/// </summary>
public partial class LootWindow : PanelContainer
{
	private const int SlotSize = 40;

	private HBoxContainer _header = null!;
	private GridContainer _grid = null!;
	private Button _gold = null!;
	private Button _all = null!;
	private bool _hooked;

	public override void _Ready()
	{
		AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
		MouseFilter = MouseFilterEnum.Stop; // que el clic aquí no llegue al mundo.
		Visible = false;
		CustomMinimumSize = new Vector2(WindowChrome.Width, 0);

		var box = new VBoxContainer();
		box.AddThemeConstantOverride("separation", 4);
		AddChild(box);

		var content = new VBoxContainer();
		content.AddThemeConstantOverride("separation", 4);
		_header = WindowChrome.Header("botin", "Botín", content, () => GroundView.Instance?.Close(), "Cerrar");
		box.AddChild(_header);
		box.AddChild(content);

		_grid = new GridContainer { Columns = 5 };
		_grid.AddThemeConstantOverride("h_separation", 3);
		_grid.AddThemeConstantOverride("v_separation", 3);
		content.AddChild(_grid);

		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 4);
		content.AddChild(row);

		_gold = new Button { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_gold.AddThemeFontSizeOverride("font_size", 12);
		// Index -1 stands for the pile's gold.
		_gold.Pressed += () => { if (GroundView.Instance?.OpenId is { } id) GroundView.Instance.Take(id, -1); };
		row.AddChild(_gold);

		_all = new Button { Text = "Coger todo", FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_all.AddThemeFontSizeOverride("font_size", 12);
		_all.Pressed += TakeAll;
		row.AddChild(_all);
	}

	public override void _Process(double delta)
	{
		// GroundView may not exist yet when _Ready runs, so the hook is retried each frame until
		// it succeeds. After that, this method returns at once.
		if (_hooked || GroundView.Instance == null) return;
		GroundView.Instance.ContentsChanged += Refresh;
		_hooked = true;
	}

	public override void _ExitTree()
	{
		// The handler is unhooked, and the flag is reset so the hook can be attached again if the
		// window re-enters the tree.
		if (_hooked && GroundView.Instance != null) GroundView.Instance.ContentsChanged -= Refresh;
		_hooked = false;
	}

	/// <summary>Coger todo el montón de golpe: primero el oro, que no afecta a los índices.</summary>
	private void TakeAll()
	{
		GroundView view = GroundView.Instance;
		if (view?.OpenId is not { } id) return;
		// The count is taken before anything is taken. Going from the highest index down leaves
		// the lower indices still pointing at their items.
		int count = view.OpenItems.Length; // los índices van cambiando a medida que se cogen; de atrás a delante.

		// Gold is taken only when there is some. It uses -1, so the item indices are not affected.
		if (view.OpenGold > 0) view.Take(id, -1);
		for (int i = count - 1; i >= 0; i--) view.Take(id, i);
	}

	private void Refresh()
	{
		GroundView view = GroundView.Instance;
		if (view?.OpenId == null) { Visible = false; return; }
		Visible = true;

		bool empty = view.OpenItems.Length == 0 && view.OpenGold == 0;
		WindowChrome.Title(_header).Text = empty ? view.OpenTitle + " (vacío)" : view.OpenTitle;

		// QueueFree removes the old slots at the end of the frame. The new slots are added now, in
		// pile order.
		foreach (Node child in _grid.GetChildren()) child.QueueFree();
		for (int i = 0; i < view.OpenItems.Length; i++)
			_grid.AddChild(Slot(view.OpenItems[i], i));

		_gold.Visible = view.OpenGold > 0;
		_gold.Text = $"{view.OpenGold} de oro";
		_all.Visible = !empty;
		// ResetSize lets the panel shrink when the pile holds fewer slots than before.
		ResetSize();
	}

	/// <remarks>
	/// Como se muestra (reusa los slots del inventario) y lo que hace al pulsarlo. Las pociones y las flechas van
	/// como una pila: el número es cuántas hay. La comida, también.
	/// </remarks>
	private static Control Slot(string entry, int index)
	{
		Vector2 size = Vector2.One * SlotSize;

		if (entry == "potion" || entry.StartsWith("arrows:") || Food.FromItem(entry) != null)
		{
			// Potions and food always show 1. A failed parse of an "arrows:" count leaves 0.
			int count = 1;
			var stack = new StackSlot { CustomMinimumSize = size };
			if (entry == "potion") stack.Kind = StackSlot.Potions;
			else if (entry.StartsWith("arrows:"))
			{
				stack.Kind = StackSlot.ArrowsKind;
				int.TryParse(entry.Substring("arrows:".Length), out count);
			}
			else { stack.Kind = StackSlot.FoodKind; stack.FoodId = Food.FromItem(entry); }
			stack.Show(count);
			stack.TooltipText = $"{Rewards.Describe(entry)} · clic para cogerlo";
			// The index is the entry's position at the last Refresh. Each change of contents
			// rebuilds the slots with fresh indices.
			stack.Clicked += () => { if (GroundView.Instance?.OpenId is { } id) GroundView.Instance.Take(id, index); };
			return stack;
		}

		var slot = new ItemSlot { CustomMinimumSize = size };
		slot.Show(entry);
		slot.Clicked += _ => { if (GroundView.Instance?.OpenId is { } id) GroundView.Instance.Take(id, index); };
		return slot;
	}
}
