using System;

namespace Godot;

public struct Rect2I : IEquatable<Rect2I>
{
    private Vector2I _position;
    private Vector2I _size;

    public Rect2I(Vector2I position, Vector2I size) { _position = position; _size = size; }
    public Rect2I(int x, int y, int width, int height) { _position = new Vector2I(x, y); _size = new Vector2I(width, height); }

    public Vector2I Position { readonly get => _position; set => _position = value; }
    public Vector2I Size { readonly get => _size; set => _size = value; }
    public Vector2I End { readonly get => _position + _size; set => _size = value - _position; }
    public readonly int Area => _size.X * _size.Y;

    public readonly Rect2I Grow(int by)
        => new(_position.X - by, _position.Y - by, _size.X + (by * 2), _size.Y + (by * 2));

    public readonly bool HasPoint(Vector2I point)
        => point.X >= _position.X && point.Y >= _position.Y
        && point.X < _position.X + _size.X && point.Y < _position.Y + _size.Y;

    public readonly bool Intersects(Rect2I b)
        => !(_position.X >= b._position.X + b._size.X || _position.X + _size.X <= b._position.X
          || _position.Y >= b._position.Y + b._size.Y || _position.Y + _size.Y <= b._position.Y);

    public static bool operator ==(Rect2I left, Rect2I right) => left.Equals(right);
    public static bool operator !=(Rect2I left, Rect2I right) => !left.Equals(right);
    public readonly bool Equals(Rect2I other) => _position == other._position && _size == other._size;
    public override readonly bool Equals(object obj) => obj is Rect2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);

    public override readonly string ToString() => $"{_position}, {_size}";
}
