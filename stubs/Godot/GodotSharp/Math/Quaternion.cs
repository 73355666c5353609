using System;

namespace Godot;

public struct Quaternion : IEquatable<Quaternion>
{
    /// <summary>
    /// The components, the component constructor and Identity are internal in this stub; Godot's
    /// Quaternion has them public.
    /// </summary>
    internal float X;
    internal float Y;
    internal float Z;
    internal float W;

    internal Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    internal static Quaternion Identity => new(0, 0, 0, 1);

    public Quaternion(Vector3 arcFrom, Vector3 arcTo)
    {
        if (arcFrom.IsZeroApprox() || arcTo.IsZeroApprox()) throw new ArgumentException("The vectors must not be zero.");
        const float AlmostOne = 0.99999975f;
        Vector3 n0 = arcFrom.Normalized();
        Vector3 n1 = arcTo.Normalized();
        float d = n0.Dot(n1);
        if (Math.Abs(d) > AlmostOne)
        {
            if (d >= 0) { this = Identity; return; }
            Vector3 axis = n0.GetAnyPerpendicular();
            X = axis.X; Y = axis.Y; Z = axis.Z; W = 0;
        }
        else
        {
            Vector3 c = n0.Cross(n1);
            float s = MathF.Sqrt((1.0f + d) * 2.0f);
            float rs = 1.0f / s;
            X = c.X * rs; Y = c.Y * rs; Z = c.Z * rs; W = s * 0.5f;
        }
        this = Normalized();
    }

    internal readonly float LengthSquared => (X * X) + (Y * Y) + (Z * Z) + (W * W);

    internal readonly Quaternion Normalized()
    {
        float length = MathF.Sqrt(LengthSquared);
        return new Quaternion(X / length, Y / length, Z / length, W / length);
    }

    public static bool operator ==(Quaternion left, Quaternion right) => left.Equals(right);
    public static bool operator !=(Quaternion left, Quaternion right) => !left.Equals(right);
    public readonly bool Equals(Quaternion other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly bool Equals(object obj) => obj is Quaternion other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);

    public override readonly string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z}, {W})");
}
