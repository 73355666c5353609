namespace Godot;

public partial struct Vector2I
{
    public Vector2I(int x, int y) { }
    public int X;
    public int Y;
    public static Vector2I Down { get; }
    public static Vector2I Left { get; }
    public static Vector2I One { get; }
    public static Vector2I Right { get; }
    public static Vector2I Up { get; }
    public static Vector2I Zero { get; }
    public void Deconstruct(out int x, out int y) { x = default; y = default; }
    public float DistanceTo(Vector2I to) => default;
    public float Length() => default;
    public override string ToString() => base.ToString();
    public static Vector2I operator +(Vector2I left, Vector2I right) => default;
    public static Vector2I operator /(Vector2I vec, int divisor) => default;
    public static bool operator ==(Vector2I left, Vector2I right) => default;
    public static bool operator !=(Vector2I left, Vector2I right) => default;
    public static Vector2I operator *(Vector2I vec, int scale) => default;
    public static Vector2I operator -(Vector2I left, Vector2I right) => default;
    public static explicit operator Vector2I(Vector2 value) => default;
    public static implicit operator Vector2(Vector2I value) => default;
}
