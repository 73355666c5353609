namespace Godot;

public partial class HSeparator : Separator
{
}
