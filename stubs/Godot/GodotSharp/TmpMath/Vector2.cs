namespace Godot;

public partial struct Vector2
{
    public Vector2(float x, float y) { }
    public float X;
    public float Y;
    public static Vector2 One { get; }
    public static Vector2 Zero { get; }
    public Vector2 Clamp(Vector2 min, Vector2 max) => default;
    public float DistanceTo(Vector2 to) => default;
    public Vector2 Floor() => default;
    public static Vector2 FromAngle(float angle) => default;
    public float Length() => default;
    public float LengthSquared() => default;
    public Vector2 Max(Vector2 with) => default;
    public Vector2 Normalized() => default;
    public override string ToString() => base.ToString();
    public static Vector2 operator +(Vector2 left, Vector2 right) => default;
    public static Vector2 operator /(Vector2 vec, float divisor) => default;
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => default;
    public static bool operator ==(Vector2 left, Vector2 right) => default;
    public static bool operator !=(Vector2 left, Vector2 right) => default;
    public static Vector2 operator *(Vector2 left, Vector2 right) => default;
    public static Vector2 operator *(Vector2 vec, float scale) => default;
    public static Vector2 operator -(Vector2 left, Vector2 right) => default;
}
