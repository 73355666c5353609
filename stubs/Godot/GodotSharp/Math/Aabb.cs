using System;

namespace Godot;

public struct Aabb : IEquatable<Aabb>
{
    private Vector3 _position;
    private Vector3 _size;

    public Aabb(Vector3 position, Vector3 size) { _position = position; _size = size; }

    public Vector3 Position { readonly get => _position; set => _position = value; }
    public Vector3 Size { readonly get => _size; set => _size = value; }
    public Vector3 End { readonly get => _position + _size; set => _size = value - _position; }

    public readonly Vector3 GetCenter() => _position + (_size * 0.5f);

    public readonly Aabb Merge(Aabb with)
    {
        Vector3 end1 = _position + _size, end2 = with._position + with._size;
        var min = new Vector3(Math.Min(_position.X, with._position.X), Math.Min(_position.Y, with._position.Y), Math.Min(_position.Z, with._position.Z));
        var max = new Vector3(Math.Max(end1.X, end2.X), Math.Max(end1.Y, end2.Y), Math.Max(end1.Z, end2.Z));
        return new Aabb(min, max - min);
    }

    public static bool operator ==(Aabb left, Aabb right) => left.Equals(right);
    public static bool operator !=(Aabb left, Aabb right) => !left.Equals(right);
    public readonly bool Equals(Aabb other) => _position == other._position && _size == other._size;
    public override readonly bool Equals(object obj) => obj is Aabb other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);

    public override readonly string ToString() => $"{_position}, {_size}";
}
