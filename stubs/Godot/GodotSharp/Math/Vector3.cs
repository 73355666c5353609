using System;

namespace Godot;

public struct Vector3 : IEquatable<Vector3>
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Down => new(0, -1, 0);
    public static Vector3 Right => new(1, 0, 0);
    public static Vector3 Forward => new(0, 0, -1);
    public static Vector3 Back => new(0, 0, 1);

    /// <summary>
    /// The indexer, Dot and IsZeroApprox are internal in this stub; Godot's Vector3 exposes all
    /// three publicly.
    /// </summary>
    internal float this[int index]
    {
        readonly get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
        set
        {
            switch (index)
            {
                case 0: X = value; break;
                case 1: Y = value; break;
                case 2: Z = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }

    public readonly Vector3 Cross(Vector3 with)
        => new((Y * with.Z) - (Z * with.Y), (Z * with.X) - (X * with.Z), (X * with.Y) - (Y * with.X));

    internal readonly float Dot(Vector3 with) => (X * with.X) + (Y * with.Y) + (Z * with.Z);
    public readonly float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
    public readonly float DistanceTo(Vector3 to) => (to - this).Length();
    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly float LengthSquared() => (X * X) + (Y * Y) + (Z * Z);

    public readonly Vector3 Lerp(Vector3 to, float weight)
        => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight), Mathf.Lerp(Z, to.Z, weight));

    public readonly Vector3 Normalized()
    {
        float lengthsq = LengthSquared();
        if (lengthsq == 0) return new Vector3(0, 0, 0);
        float length = MathF.Sqrt(lengthsq);
        return new Vector3(X / length, Y / length, Z / length);
    }

    internal readonly bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y) && Mathf.IsZeroApprox(Z);

    internal readonly Vector3 GetAnyPerpendicular()
    {
        return Cross(Math.Abs(X) > Math.Abs(Y) ? Up : Right).Normalized();
    }

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(Vector3 left, Vector3 right) => new(left.X * right.X, left.Y * right.Y, left.Z * right.Z);
    public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
    public static Vector3 operator /(Vector3 vec, Vector3 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y, vec.Z / divisorv.Z);

    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);
    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object obj) => obj is Vector3 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override readonly string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
}
