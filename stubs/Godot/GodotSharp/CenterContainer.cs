namespace Godot;

public partial class CenterContainer : Container
{
}
