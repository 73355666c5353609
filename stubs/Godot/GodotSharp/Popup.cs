namespace Godot;

public partial class Popup : Window
{
    /// <summary>Popups start hidden.</summary>
    public Popup() => WindowVisible = false;

    public event System.Action PopupHide;

    internal override void Hidden() => Runtime.Guard(() => PopupHide?.Invoke());
}
