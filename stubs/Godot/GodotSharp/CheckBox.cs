namespace Godot;

public partial class CheckBox : Button
{
    /// <summary>Check boxes toggle.</summary>
    public CheckBox() => ToggleMode = true;
}
