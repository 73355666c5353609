namespace Godot;

public partial class PopupMenu : Popup
{
    public event PopupMenu.IdPressedEventHandler IdPressed;
    public void AddItem(string label, int id = -1, Key accel = Key.None) { }
    public void AddSeparator(string label = "", int id = -1) { }
    public int GetItemIndex(int id) => default;
    public void SetItemDisabled(int index, bool disabled) { }

    public delegate void IdPressedEventHandler(long id);
}
