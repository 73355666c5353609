namespace Godot;

public partial struct Basis
{
    public Basis(Quaternion quaternion) { }
    public Basis(Vector3 axis, float angle) { }
    public static Basis Identity { get; }
    public Vector3 Y { get; set; }
    public Vector3 Z { get; set; }
    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz) => default;
    public static Basis FromScale(Vector3 scale) => default;
    public Quaternion GetRotationQuaternion() => default;
    public Basis Inverse() => default;
    public static Basis LookingAt(Vector3 target, Vector3 up) => default;
    public static Basis LookingAt(Vector3 target, Vector3? up = default, bool useModelFront = false) => default;
    public Basis Orthonormalized() => default;
    public Basis Rotated(Vector3 axis, float angle) => default;
    public Basis Scaled(Vector3 scale) => default;
    public static Basis operator *(Basis left, Basis right) => default;
    public static Vector3 operator *(Basis basis, Vector3 vector) => default;
}
