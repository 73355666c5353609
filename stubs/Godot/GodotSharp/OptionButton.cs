namespace Godot;

public partial class OptionButton : Button
{
    public bool FitToLongestItem { get; set; }
    public int ItemCount { get; set; }
    public int Selected { get; set; }
    public event OptionButton.ItemSelectedEventHandler ItemSelected;
    public void AddItem(string label, int id = -1) { }
    public void Clear() { }
    public Variant GetItemMetadata(int idx) => default;
    public string GetItemText(int idx) => default;
    public void Select(int idx) { }
    public void SetItemMetadata(int idx, Variant metadata) { }

    public delegate void ItemSelectedEventHandler(long index);
}
