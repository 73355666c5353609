namespace Godot;

public partial class VisualInstance3D : Node3D
{
    /// <summary>
    /// An empty box here, where Godot gives the instance's bounds.
    /// </summary>
    public Aabb GetAabb() => default;
}
