namespace Godot;

public partial class CanvasItem : Node
{
    public Material Material { get; set; }
    public Color Modulate { get; set; }
    public CanvasItem.TextureFilterEnum TextureFilter { get; set; }
    public bool Visible { get; set; }
    public event System.Action Draw;
    public event System.Action VisibilityChanged;
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled, float width) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = default) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = default, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int size = 1, Color? modulate = default, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = default, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = default, bool transpose = false, bool clipUV = true) { }
    public Vector2 GetGlobalMousePosition() => default;
    public Transform2D GetGlobalTransformWithCanvas() => default;
    public Rect2 GetViewportRect() => default;
    public void MoveToFront() { }
    public void QueueRedraw() { }
    public virtual void _Draw() { }

    public new partial class MethodName : Node.MethodName
    {
    }

    public new partial class SignalName : Node.SignalName
    {
    }

    public enum TextureFilterEnum : long
    {
        Linear = 2,
        Nearest = 1
    }
}
