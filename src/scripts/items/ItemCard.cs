/*
 * Builds a tooltip-style Godot control describing one item definition, with a rarity-colored
 * frame, an icon, a title and subtitle, stat rows, use text, a level requirement, lore and a sell
 * price. Each section is only added when the definition has data for it. When the item goes into
 * an equipment slot, the stat rows are compared against whatever the player in the "player" group
 * already wears there. Every label comes from the Text helper, and the sections are separated by
 * Divider lines.
 */
using Godot;
using Elderfalls.Shared;

namespace JuegoMmo.Items;

/// <summary>Ficha de item al estilo RPGveiw/POEdb: marco con color de rareza, nombre, tipo,
/// campos y el efecto de "usar".</summary>
public static class ItemCard
{
	static readonly Color Bg = new(0.07f, 0.065f, 0.08f, 0.97f);

	static readonly Color Muted = new(0.62f, 0.60f, 0.58f, 1f);

	static readonly Color Up = new(0.45f, 0.90f, 0.45f, 1f);

	static readonly Color Down = new(1.00f, 0.42f, 0.38f, 1f);

	public static Control Build(ItemDef d)
	{
		var rare = new Color(Elderfalls.Shared.Items.RarityColor(d.Rarity));
		// Fallback frame, used only if UiKit.Box returns null for the "tooltip" style.
		var box = new StyleBoxFlat
		{
			BgColor = Bg,
			BorderColor = rare with { A = 0.85f },
			BorderWidthTop = 2, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
			CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
			CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
			ContentMarginLeft = 12, ContentMarginRight = 12,
			ContentMarginTop = 10, ContentMarginBottom = 10,
			ShadowColor = new Color(0, 0, 0, 0.5f), ShadowSize = 8,
		};

		var root = new PanelContainer { CustomMinimumSize = new Vector2(250, 0) };
		root.AddThemeStyleboxOverride("panel", UiKit.Box("tooltip", 0.9f) ?? box);

		var stack = new VBoxContainer();
		stack.AddThemeConstantOverride("separation", 6);
		root.AddChild(stack);

		// Nombre + placeholder de icono + tipo de slot y rareza.
		var head = new HBoxContainer();
		head.AddThemeConstantOverride("separation", 10);
		stack.AddChild(head);

		var iconBox = new PanelContainer { CustomMinimumSize = new Vector2(46, 46) };
		iconBox.AddThemeStyleboxOverride("panel", new StyleBoxFlat
		{
			BgColor = rare with { A = 0.14f },
			BorderColor = rare with { A = 0.6f },
			BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
			CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4,
			CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
		});
		// ItemIcons.Get returns null for an icon that has not been rendered yet and queues it, so
		// the first card for a new item shows an empty tinted square.
		var icon = ItemIcons.Get(d.Id);
		if (icon != null)
		{
			iconBox.AddChild(new TextureRect
			{
				Texture = icon,
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			});
		}
		head.AddChild(iconBox);

		var titles = new VBoxContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			Alignment = BoxContainer.AlignmentMode.Center,
		};
		titles.AddThemeConstantOverride("separation", 0);
		titles.AddChild(Text(d.Name, 15, rare));
		titles.AddChild(Text($"{Elderfalls.Shared.Items.SlotName(d.Slot)} · {Elderfalls.Shared.Items.RarityName(d.Rarity)}", 11, Muted));
		head.AddChild(titles);

		stack.AddChild(Divider());

		// Stats. Si el item se equipa, se compara con lo que ya llevas puesto.
		var player = Engine.GetMainLoop() as SceneTree == null ? null
			: (Engine.GetMainLoop() as SceneTree).GetFirstNodeInGroup("player") as Player;
		// Items without a slot, or a missing player, give no comparison.
		var worn = player != null && d.Slot != Slot.None ? player.Inventory.ItemAt(d.Slot) : null;
		// Hovering the same item that is already equipped would only show zero deltas, so the
		// comparison is dropped.
		if (worn?.Id == d.Id) worn = null;

		void Stat(string glyph, string label, int value, int? other)
		{
			// A row is skipped only when both sides are zero or less. Attack 0 against worn 5
			// still shows, as "0" with "▼ 5".
			if (value <= 0 && (other ?? 0) <= 0) return;
			var row = new HBoxContainer();
			row.AddThemeConstantOverride("separation", 6);
			row.AddChild(Text(glyph, 13, new Color(0.95f, 0.78f, 0.35f)));
			row.AddChild(Text($"{value}", 14, Colors.White));
			row.AddChild(Text(label, 13, new Color(0.85f, 0.83f, 0.8f)));
			// The delta appears only when there is a worn item and the values differ. For example,
			// 12 against 8 gives a green "▲ 4".
			if (other is int o && o != value)
			{
				// Expanding spacer that pushes the delta to the right edge.
				row.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
				row.AddChild(Text(value > o ? $"▲ {value - o}" : $"▼ {o - value}",
					12, value > o ? Up : Down));
			}
			stack.AddChild(row);
		}

		Stat("⚔", "Ataque", d.Attack, worn?.Attack);
		Stat("◆", "Defensa", d.Defense, worn?.Defense);
		Stat("▣", "Armadura", d.Armor, worn?.Armor);

		// Efecto de "usar".
		if (d.Kind.Length > 0)
		{
			stack.AddChild(Text(d.Kind switch
			{
				"sword" => "Usa: habilidad con espada",
				"axe" => "Usa: habilidad con hacha",
				"club" => "Usa: habilidad con maza",
				_ => "",
			}, 11, Muted));
		}

		if (worn != null)
			stack.AddChild(Text($"Comparado con: {worn.Name}", 10, Muted));

		// Requisito de nivel.
		if (d.Level > 1)
		{
			// With no player found, the requirement is drawn as met instead of red.
			var can = player == null || player.Level >= d.Level;
			stack.AddChild(Text($"Nivel necesario: {d.Level}", 12,
				can ? new Color(0.85f, 0.83f, 0.8f) : Down));
		}

		// Lore.
		if (d.Description.Length > 0)
		{
			stack.AddChild(Divider());
			var lore = Text($"«{d.Description}»", 12, new Color(0.7f, 0.68f, 0.66f));
			lore.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			// 226 is the 250 card width minus the fallback frame's 12 + 12 side margins, so
			// wrapping has a fixed width.
			lore.CustomMinimumSize = new Vector2(226, 0);
			lore.AddThemeFontOverride("font", new SystemFont { FontItalic = true });
			stack.AddChild(lore);
		}

		if (d.Value > 0)
		{
			stack.AddChild(Divider());
			var sell = new HBoxContainer();
			sell.AddChild(Text("Venta", 12, Muted));
			sell.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
			sell.AddChild(Text($"● {d.Value} oro", 12, new Color(1f, 0.82f, 0.3f)));
			stack.AddChild(sell);
		}

		return root;
	}

	/// <summary>
	/// Per-label size and color overrides, so each line styles itself without a shared theme.
	/// </summary>
	static Label Text(string text, int size, Color color)
	{
		var l = new Label { Text = text };
		l.AddThemeFontSizeOverride("font_size", size);
		l.AddThemeColorOverride("font_color", color);
		return l;
	}

	/// <summary>
	/// One-pixel, nearly transparent line that fills the stack width.
	/// </summary>
	static Control Divider() => new ColorRect
	{
		Color = new Color(1, 1, 1, 0.08f),
		CustomMinimumSize = new Vector2(0, 1),
	};
}
