namespace Godot;

public partial struct Vector3
{
    public Vector3(float x, float y, float z) { }
    public float X;
    public float Y;
    public float Z;
    public static Vector3 Back { get; }
    public static Vector3 Down { get; }
    public static Vector3 Forward { get; }
    public static Vector3 One { get; }
    public static Vector3 Right { get; }
    public static Vector3 Up { get; }
    public static Vector3 Zero { get; }
    public Vector3 Cross(Vector3 with) => default;
    public float DistanceSquaredTo(Vector3 to) => default;
    public float DistanceTo(Vector3 to) => default;
    public float Length() => default;
    public float LengthSquared() => default;
    public Vector3 Lerp(Vector3 to, float weight) => default;
    public Vector3 Normalized() => default;
    public static Vector3 operator +(Vector3 left, Vector3 right) => default;
    public static Vector3 operator /(Vector3 vec, float divisor) => default;
    public static Vector3 operator /(Vector3 vec, Vector3 divisorv) => default;
    public static bool operator ==(Vector3 left, Vector3 right) => default;
    public static Vector3 operator *(Vector3 left, Vector3 right) => default;
    public static Vector3 operator *(Vector3 vec, float scale) => default;
    public static Vector3 operator -(Vector3 left, Vector3 right) => default;
    public static Vector3 operator -(Vector3 vec) => default;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
}
