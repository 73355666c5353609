namespace Godot;

public partial class CheckBox : Button
{
}
