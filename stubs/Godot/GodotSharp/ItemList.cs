namespace Godot;

public partial class ItemList : Control
{
    public int FixedColumnWidth { get; set; }
    public Vector2I FixedIconSize { get; set; }
    public ItemList.IconModeEnum IconMode { get; set; }
    public int ItemCount { get; set; }
    public int MaxColumns { get; set; }
    public bool SameColumnWidth { get; set; }
    public ItemList.SelectModeEnum SelectMode { get; set; }
    public event ItemList.ItemSelectedEventHandler ItemSelected;
    public int AddItem(string text, Texture2D icon = null, bool selectable = true) => default;
    public void Clear() { }
    public void SetItemIcon(int idx, Texture2D icon) { }
    public void SetItemTooltip(int idx, string tooltip) { }

    public enum IconModeEnum : long
    {
        Top = 0
    }

    public delegate void ItemSelectedEventHandler(long index);

    public enum SelectModeEnum : long
    {
        Single = 0
    }
}
