namespace Godot;

public partial class BaseButton : Control
{
    public ButtonGroup ButtonGroup { get; set; }
    public bool ButtonPressed { get; set; }
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    public event System.Action Pressed;
    public event BaseButton.ToggledEventHandler Toggled;
    public void SetPressedNoSignal(bool pressed) { }

    public new partial class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "Pressed";
    }

    public delegate void ToggledEventHandler(bool toggledOn);
}
