namespace Godot;

public partial class VSeparator : Separator
{
}
