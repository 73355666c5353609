using System.Collections.Generic;

namespace Godot;

public partial class OptionButton : Button
{
    private readonly List<(string Text, int Id, Variant Metadata)> _items = new();
    private int _selected = -1;

    public bool FitToLongestItem { get; set; } = true;
    public int ItemCount
    {
        get => _items.Count;
        set
        {
            while (_items.Count > value) _items.RemoveAt(_items.Count - 1);
            while (_items.Count < value) _items.Add(("", _items.Count, default));
            if (_selected >= _items.Count) Select(_items.Count - 1);
        }
    }
    public int Selected { get => _selected; set => Select(value); }
    public event OptionButton.ItemSelectedEventHandler ItemSelected;
    /// <summary>Adds an item (its id is its index when -1); the first item is selected.</summary>
    public void AddItem(string label, int id = -1)
    {
        _items.Add((label ?? "", id == -1 ? _items.Count : id, default));
        UpdateMinimum();
        if (_selected < 0) Select(_items.Count - 1);
    }
    public void Clear()
    {
        _items.Clear();
        _selected = -1;
        Text = "";
    }
    /// <summary>
    /// An index out of range gives empty text or default metadata, and is ignored when setting,
    /// with no error printed, unlike Godot, which prints one.
    /// </summary>
    public Variant GetItemMetadata(int idx) => Valid(idx) ? _items[idx].Metadata : default;
    public string GetItemText(int idx) => Valid(idx) ? _items[idx].Text : "";
    /// <summary>Selects without raising ItemSelected (-1 for none); the button shows the item's text.</summary>
    public void Select(int idx)
    {
        if (idx < -1 || idx >= _items.Count) { Runtime.PrintError($"Index {idx} is out of bounds."); return; }
        _selected = idx;
        Text = idx < 0 ? "" : _items[idx].Text;
    }
    public void SetItemMetadata(int idx, Variant metadata)
    {
        if (Valid(idx)) _items[idx] = _items[idx] with { Metadata = metadata };
    }

    public delegate void ItemSelectedEventHandler(long index);

    // ---- for the host ----

    /// <summary>The user picks an item from the list: it is selected and ItemSelected is raised.</summary>
    internal void SelectByUser(int idx)
    {
        if (!Valid(idx)) return;
        Select(idx);
        Runtime.Guard(() => ItemSelected?.Invoke(idx));
    }

    /// <summary>The longest item when the button fits it (and room for the arrow).</summary>
    internal override string ShownText
    {
        get
        {
            string longest = Text;
            if (FitToLongestItem) foreach (var item in _items) if (item.Text.Length > longest.Length) longest = item.Text;
            return longest + "  ";
        }
    }

    private bool Valid(int idx) => idx >= 0 && idx < _items.Count;
}
