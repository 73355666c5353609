using System;

namespace Godot;

public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D Translated(Vector3 offset) => new(Basis, Origin + offset);

    public static Transform3D operator *(Transform3D left, Transform3D right)
        => new(left.Basis * right.Basis, left * right.Origin);

    public static Vector3 operator *(Transform3D transform, Vector3 vector) => (transform.Basis * vector) + transform.Origin;

    public static Aabb operator *(Transform3D transform, Aabb aabb)
    {
        // Arvo, "Transforming Axis-Aligned Bounding Boxes".
        Vector3 min = aabb.Position, max = aabb.Position + aabb.Size;
        Vector3 tmin = transform.Origin, tmax = transform.Origin;
        for (int i = 0; i < 3; i++)
        {
            Vector3 row = i == 0 ? transform.Basis.Row0 : i == 1 ? transform.Basis.Row1 : transform.Basis.Row2;
            for (int j = 0; j < 3; j++)
            {
                float e = row[j] * min[j], f = row[j] * max[j];
                if (e < f) { tmin[i] += e; tmax[i] += f; }
                else { tmin[i] += f; tmax[i] += e; }
            }
        }
        return new Aabb(tmin, tmax - tmin);
    }

    public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
    public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);
    public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
    public override readonly bool Equals(object obj) => obj is Transform3D other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);

    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}
