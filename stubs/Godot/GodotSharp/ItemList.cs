using System.Collections.Generic;

namespace Godot;

public partial class ItemList : Control
{
    private readonly List<(string Text, Texture2D Icon, bool Selectable, string Tooltip)> _items = new();

    /// <summary>Lists take the focus by default.</summary>
    public ItemList() => FocusMode = FocusAll;

    public int FixedColumnWidth { get; set; }
    public Vector2I FixedIconSize { get; set; }
    public ItemList.IconModeEnum IconMode { get; set; } = (IconModeEnum)1; // Left
    public int ItemCount
    {
        get => _items.Count;
        set
        {
            while (_items.Count > value) _items.RemoveAt(_items.Count - 1);
            while (_items.Count < value) _items.Add(("", null, true, ""));
            if (SelectedIndex >= _items.Count) SelectedIndex = -1;
        }
    }
    public int MaxColumns { get; set; } = 1;
    public bool SameColumnWidth { get; set; }
    public ItemList.SelectModeEnum SelectMode { get; set; }
    public event ItemList.ItemSelectedEventHandler ItemSelected;
    public int AddItem(string text, Texture2D icon = null, bool selectable = true)
    {
        _items.Add((text ?? "", icon, selectable, ""));
        return _items.Count - 1;
    }
    public void Clear()
    {
        _items.Clear();
        SelectedIndex = -1;
    }
    public void SetItemIcon(int idx, Texture2D icon)
    {
        if (Valid(idx)) _items[idx] = _items[idx] with { Icon = icon };
    }
    public void SetItemTooltip(int idx, string tooltip)
    {
        if (Valid(idx)) _items[idx] = _items[idx] with { Tooltip = tooltip ?? "" };
    }

    public enum IconModeEnum : long
    {
        Top = 0
    }

    public delegate void ItemSelectedEventHandler(long index);

    public enum SelectModeEnum : long
    {
        Single = 0
    }

    // ---- for the host ----

    internal IReadOnlyList<(string Text, Texture2D Icon, bool Selectable, string Tooltip)> Items => _items;

    /// <summary>The selected item, -1 for none.</summary>
    internal int SelectedIndex { get; private set; } = -1;

    /// <summary>The user clicks an item: a selectable one is selected and ItemSelected is raised.</summary>
    internal void SelectByUser(int idx)
    {
        if (!Valid(idx) || !_items[idx].Selectable) return;
        SelectedIndex = idx;
        Runtime.Guard(() => ItemSelected?.Invoke(idx));
    }

    /// <summary>
    /// For an index out of range, SetItemIcon and SetItemTooltip do nothing here without a message;
    /// Godot prints an error.
    /// </summary>
    private bool Valid(int idx) => idx >= 0 && idx < _items.Count;
}
