namespace Godot;

public partial class InputEvent : Resource
{
}
