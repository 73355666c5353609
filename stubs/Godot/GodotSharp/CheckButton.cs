namespace Godot;

public partial class CheckButton : Button
{
    /// <summary>Check buttons toggle.</summary>
    public CheckButton() => ToggleMode = true;
}
