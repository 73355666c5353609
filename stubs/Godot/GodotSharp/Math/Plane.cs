using System;

namespace Godot;

public struct Plane : IEquatable<Plane>
{
    private Vector3 _normal;
    internal float D;

    /// <summary>
    /// This constructor and D are internal in this stub; Godot's Plane exposes both publicly.
    /// </summary>
    internal Plane(Vector3 normal, float d) { _normal = normal; D = d; }

    public Vector3 Normal { readonly get => _normal; set => _normal = value; }

    public readonly float DistanceTo(Vector3 point) => _normal.Dot(point) - D;

    public static bool operator ==(Plane left, Plane right) => left.Equals(right);
    public static bool operator !=(Plane left, Plane right) => !left.Equals(right);
    public readonly bool Equals(Plane other) => _normal == other._normal && D == other.D;
    public override readonly bool Equals(object obj) => obj is Plane other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(_normal, D);

    public override readonly string ToString() => FormattableString.Invariant($"{_normal}, {D}");
}
