using System.Collections.Generic;

namespace Godot;

public partial class PopupMenu : Popup
{
    private readonly List<(string Text, long Id, bool Separator, bool Disabled)> _items = new();

    public event PopupMenu.IdPressedEventHandler IdPressed;
    /// <summary>
    /// The accel argument is ignored here, while Godot uses it as the item's accelerator.
    /// </summary>
    public void AddItem(string label, int id = -1, Key accel = Key.None) => _items.Add((label ?? "", id == -1 ? _items.Count : id, false, false));
    public void AddSeparator(string label = "", int id = -1) => _items.Add((label ?? "", id == -1 ? _items.Count : id, true, false));
    public int GetItemIndex(int id) => _items.FindIndex(i => i.Id == id);
    public void SetItemDisabled(int index, bool disabled)
    {
        if (index < 0 || index >= _items.Count) { Runtime.PrintError($"Index {index} is out of bounds."); return; }
        _items[index] = _items[index] with { Disabled = disabled };
    }

    public delegate void IdPressedEventHandler(long id);

    // ---- for the host ----

    internal IReadOnlyList<(string Text, long Id, bool Separator, bool Disabled)> Items => _items;

    /// <summary>The user picks the item: the menu hides and IdPressed is raised (nothing for separators or disabled items).</summary>
    internal void ActivateItem(int index)
    {
        if (index < 0 || index >= _items.Count || _items[index].Separator || _items[index].Disabled) return;
        long id = _items[index].Id;
        WindowVisible = false;
        Runtime.Guard(() => IdPressed?.Invoke(id));
    }
}
