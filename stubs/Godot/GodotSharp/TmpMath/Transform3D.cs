namespace Godot;

public partial struct Transform3D
{
    public Transform3D(Basis basis, Vector3 origin) { }
    public Basis Basis;
    public Vector3 Origin;
    public static Transform3D Identity { get; }
    public Transform3D Translated(Vector3 offset) => default;
    public static Aabb operator *(Transform3D transform, Aabb aabb) => default;
    public static Transform3D operator *(Transform3D left, Transform3D right) => default;
    public static Vector3 operator *(Transform3D transform, Vector3 vector) => default;
}
