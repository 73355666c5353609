namespace Godot;

public sealed partial class NodePath
{
    public static implicit operator NodePath(string from) => default;
}
