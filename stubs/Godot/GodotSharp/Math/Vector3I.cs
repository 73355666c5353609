using System;

namespace Godot;

public struct Vector3I : IEquatable<Vector3I>
{
    /// <summary>
    /// The components are internal in this stub; Godot's Vector3I has them as public fields.
    /// </summary>
    internal int X;
    internal int Y;
    internal int Z;

    public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }

    public static bool operator ==(Vector3I left, Vector3I right) => left.Equals(right);
    public static bool operator !=(Vector3I left, Vector3I right) => !left.Equals(right);
    public readonly bool Equals(Vector3I other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object obj) => obj is Vector3I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override readonly string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
}
