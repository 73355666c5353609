using System;

namespace Godot;

public struct Transform2D : IEquatable<Transform2D>
{
    /// <summary>
    /// The axes, origin, constructor, Identity and BasisXform are internal in this stub; Godot's
    /// Transform2D makes them public.
    /// </summary>
    internal Vector2 X;
    internal Vector2 Y;
    internal Vector2 Origin;

    internal Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }

    internal static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    internal readonly Vector2 BasisXform(Vector2 v) => new((X.X * v.X) + (Y.X * v.Y), (X.Y * v.X) + (Y.Y * v.Y));

    public readonly Transform2D AffineInverse()
    {
        float det = (X.X * Y.Y) - (X.Y * Y.X);
        if (det == 0) throw new InvalidOperationException("Matrix determinant is zero and cannot be inverted.");
        float detInv = 1.0f / det;
        var inv = new Transform2D(new Vector2(Y.Y, -X.Y) * detInv, new Vector2(-Y.X, X.X) * detInv, Vector2.Zero);
        Vector2 o = inv.BasisXform(Origin);
        inv.Origin = new Vector2(-o.X, -o.Y);
        return inv;
    }

    public static Vector2 operator *(Transform2D transform, Vector2 vector) => transform.BasisXform(vector) + transform.Origin;

    public static bool operator ==(Transform2D left, Transform2D right) => left.Equals(right);
    public static bool operator !=(Transform2D left, Transform2D right) => !left.Equals(right);
    public readonly bool Equals(Transform2D other) => X == other.X && Y == other.Y && Origin == other.Origin;
    public override readonly bool Equals(object obj) => obj is Transform2D other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);

    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}
