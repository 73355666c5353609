namespace Godot;

public partial struct Rect2
{
    public Rect2(float x, float y, float width, float height) { }
    public Rect2(Vector2 position, Vector2 size) { }
    public Vector2 End { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public Vector2 GetCenter() => default;
    public Rect2 Grow(float by) => default;
    public bool HasArea() => default;
    public bool HasPoint(Vector2 point) => default;
    public Rect2 Intersection(Rect2 b) => default;
    public bool Intersects(Rect2 b, bool includeBorders = false) => default;
}
