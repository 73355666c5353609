using System;
using Elderfalls.Shared;
using Godot;
using JuegoMmo;

namespace JuegoMmo.Items;

/// <summary>
/// Ranura de la interfaz: dibuja su propio fondo, muestra el icono + color de
/// rareza del objeto y se encarga del clic.
/// Arrastrar usa el sistema de Drag&Drop nativo de Godot.
/// </summary>
public partial class ItemSlot : Control
{
    /// <summary>
    /// Shown when the slot has no item, or when the item id is not found by Items.Get; it serves as
    /// both the tooltip and the centred label.
    /// </summary>
    public string Placeholder = "";
    public string? DragData;
    public event Action<bool>? Clicked; // true = clic derecho
    private string? _item;
    private Vector2 _pressAt;

    public ItemSlot()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
    }

    /// <summary>
    /// Subscribe on entering the tree and unsubscribe on leaving, so a freed slot is not left
    /// attached to the static Updated event.
    /// </summary>
    public override void _EnterTree() => ItemIcons.Updated += QueueRedraw;
    public override void _ExitTree() => ItemIcons.Updated -= QueueRedraw;

    public void Show(string? item)
    {
        _item = item;
        var def = item is null ? null : Elderfalls.Shared.Items.Get(item);
        TooltipText = def is null ? Placeholder : Elderfalls.Shared.Items.Describe(def);
        QueueRedraw();
    }

    // Tooltip enriquecido (icono · nombre · rareza en su color · efectos en verde).
    // Si devuelve algo, Godot usa esto en lugar del tooltipo plano.
    public override Control? _MakeCustomTooltip(string forText)
    {
        var def = _item is null ? null : Elderfalls.Shared.Items.Get(_item);
        return def is null ? null : ItemCard.Build(def);
    }

    public override void _GuiInput(InputEvent e)
    {
        // The press position is recorded for any mouse button, so a release is always compared
        // with the most recent press.
        if (e is InputEventMouseButton pressed && pressed.Pressed)
            _pressAt = pressed.GlobalPosition;
        // A left or right release counts as a click only within 6 pixels of its press. A longer
        // movement is treated as a drag and fires nothing.
        if (e is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left or MouseButton.Right } b
            && b.GlobalPosition.DistanceTo(_pressAt) < 6)
        {
            Clicked?.Invoke(b.ButtonIndex == MouseButton.Right);
            AcceptEvent();
        }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // A default Variant starts no drag. Both DragData and a shown item are needed.
        if (DragData is null || _item is null) return default;
        if (ItemIcons.Get(_item) is { } icon)
            SetDragPreview(new TextureRect { Texture = icon, Size = Vector2.One * 40, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, Modulate = new Color(1, 1, 1, 0.8f) });
        return DragData;
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        var hasArt = UiKit.DrawSlot(this, r);
        if (!hasArt)
            DrawRect(r, new Color(0.1f, 0.09f, 0.08f, 0.9f));
        var def = _item is null ? null : Elderfalls.Shared.Items.Get(_item);
        if (def is null)
        {
            if (!hasArt) DrawRect(r, new Color(0.35f, 0.3f, 0.22f, 0.8f), false, 1);
            if (Placeholder.Length > 0)
                DrawString(ThemeDB.FallbackFont, new Vector2(0, Size.Y / 2 + 4), Placeholder,
                    HorizontalAlignment.Center, Size.X, 9, new Color(0.5f, 0.47f, 0.4f),
                    TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
            return;
        }
        var rarity = new Color(Elderfalls.Shared.Items.RarityColor(def.Rarity));
        // The tint, the 1.0 border alpha and the inner ring apply from Peculiar up. The 2-pixel
        // line width applies from Rare up.
        if (def.Rarity >= Rarity.Peculiar)
        {
            // velo del color de rareza debajo del icono
            var inner = r.Grow(-2);
            var tint = rarity; tint.A = 0.16f;
            DrawRect(inner, tint);
        }
        if (ItemIcons.Get(def.Id) is { } tex)
            DrawTextureRect(tex, r.Grow(-2), false);
        else // sin icono todavía: etiqueta corta
            DrawString(ThemeDB.FallbackFont, new Vector2(2, Size.Y / 2 + 4), def.Name,
                HorizontalAlignment.Center, Size.X - 4, 9, Colors.White, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
        if (!hasArt)
        {
            // Below Peculiar the border is drawn at 0.55 alpha, so common items get a faint
            // outline.
            var border = rarity; border.A = def.Rarity >= Rarity.Peculiar ? 1f : 0.55f;
            DrawRect(r, border, false, def.Rarity >= Rarity.Rare ? 2 : 1);
        }
        // Con marco dibujado, el borde de rareza se ve como ring interior fino.
        else if (def.Rarity >= Rarity.Peculiar)
            DrawRect(r.Grow(-4), rarity, false, def.Rarity >= Rarity.Rare ? 2 : 1);
    }
}
