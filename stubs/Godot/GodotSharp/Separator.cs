namespace Godot;

public partial class Separator : Control
{
}
