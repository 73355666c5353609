namespace Godot;

public partial class ButtonGroup : Resource
{
}
