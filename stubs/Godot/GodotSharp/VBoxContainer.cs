namespace Godot;

public partial class VBoxContainer : BoxContainer
{
}
