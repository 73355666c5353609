namespace Godot;

public partial class Node3D : Node
{
    public Basis GlobalBasis { get; set; }
    public Vector3 GlobalPosition { get; set; }
    public Transform3D GlobalTransform { get; set; }
    public Vector3 Position { get; set; }
    public Vector3 Rotation { get; set; }
    public Vector3 RotationDegrees { get; set; }
    public Vector3 Scale { get; set; }
    public Transform3D Transform { get; set; }
    public bool Visible { get; set; }
    public bool IsVisibleInTree() => default;
    public void LookAt(Vector3 target, Vector3? up = default, bool useModelFront = false) { }
    public void LookAt(Vector3 target, Vector3? up) { }
    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = default, bool useModelFront = false) { }
    public void RotateY(float angle) { }
}
