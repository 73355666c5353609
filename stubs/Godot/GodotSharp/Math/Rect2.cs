using System;

namespace Godot;

/// <summary>
/// Godot's Rect2 also has members such as Area, Abs, Encloses and Merge, which this stub does not
/// declare.
/// </summary>
public struct Rect2 : IEquatable<Rect2>
{
    private Vector2 _position;
    private Vector2 _size;

    public Rect2(Vector2 position, Vector2 size) { _position = position; _size = size; }
    public Rect2(float x, float y, float width, float height) { _position = new Vector2(x, y); _size = new Vector2(width, height); }

    public Vector2 Position { readonly get => _position; set => _position = value; }
    public Vector2 Size { readonly get => _size; set => _size = value; }
    public Vector2 End { readonly get => _position + _size; set => _size = value - _position; }

    public readonly Vector2 GetCenter() => _position + (_size * 0.5f);

    public readonly Rect2 Grow(float by)
        => new(_position.X - by, _position.Y - by, _size.X + (by * 2), _size.Y + (by * 2));

    public readonly bool HasArea() => _size.X > 0.0f && _size.Y > 0.0f;

    public readonly bool HasPoint(Vector2 point)
        => point.X >= _position.X && point.Y >= _position.Y
        && point.X < _position.X + _size.X && point.Y < _position.Y + _size.Y;

    public readonly Rect2 Intersection(Rect2 b)
    {
        if (!Intersects(b)) return new Rect2();
        var position = new Vector2(Math.Max(b._position.X, _position.X), Math.Max(b._position.Y, _position.Y));
        Vector2 bEnd = b._position + b._size, end = _position + _size;
        return new Rect2(position, new Vector2(Math.Min(bEnd.X, end.X), Math.Min(bEnd.Y, end.Y)) - position);
    }

    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        if (includeBorders)
        {
            return !(_position.X > b._position.X + b._size.X || _position.X + _size.X < b._position.X
                  || _position.Y > b._position.Y + b._size.Y || _position.Y + _size.Y < b._position.Y);
        }
        return !(_position.X >= b._position.X + b._size.X || _position.X + _size.X <= b._position.X
              || _position.Y >= b._position.Y + b._size.Y || _position.Y + _size.Y <= b._position.Y);
    }

    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);
    public readonly bool Equals(Rect2 other) => _position == other._position && _size == other._size;
    public override readonly bool Equals(object obj) => obj is Rect2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);

    public override readonly string ToString() => $"{_position}, {_size}";
}
