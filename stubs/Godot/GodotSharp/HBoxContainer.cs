namespace Godot;

public partial class HBoxContainer : BoxContainer
{
}
