namespace Godot;

public partial class Popup : Window
{
    public event System.Action PopupHide;
}
