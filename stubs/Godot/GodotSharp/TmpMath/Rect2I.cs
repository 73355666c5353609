namespace Godot;

public partial struct Rect2I
{
    public Rect2I(int x, int y, int width, int height) { }
    public Rect2I(Vector2I position, Vector2I size) { }
    public int Area { get; }
    public Vector2I End { get; set; }
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }
    public Rect2I Grow(int by) => default;
    public bool HasPoint(Vector2I point) => default;
    public bool Intersects(Rect2I b) => default;
    public static bool operator !=(Rect2I left, Rect2I right) => default;
    public static bool operator ==(Rect2I a, Rect2I b) => !(a != b);
}
