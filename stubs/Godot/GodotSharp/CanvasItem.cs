using System.Collections.Generic;

namespace Godot;

public partial class CanvasItem : Node
{
    private bool _visible = true;

    public Material Material { get; set; }
    public Color Modulate { get; set; } = White();
    public CanvasItem.TextureFilterEnum TextureFilter { get; set; }
    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            VisibleSet();
            VisibilityNotified(IsInsideTree() && ParentVisibleInTree());
        }
    }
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
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = default, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { (_drawn ??= new()).Add(text); } // kept for the host's screen
    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int size = 1, Color? modulate = default, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = default, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = default, bool transpose = false, bool clipUV = true) { }
    public Vector2 GetGlobalMousePosition() => GetViewport()?.GetMousePosition() ?? default;
    public Transform2D GetGlobalTransformWithCanvas() => Viewport.MakeTransform(1, CanvasPosition);
    public Rect2 GetViewportRect() => new(Vec.V2(0, 0), GetViewport()?.VisibleSize ?? default);
    public void MoveToFront() => GetParent()?.MoveChild(this, -1);
    /// <summary>Asks for a draw at the end of the frame: _Draw and the Draw signal run then, if the item is visible (the draw calls paint nothing).</summary>
    public void QueueRedraw()
    {
        lock (Pending) Pending.Add(this);
    }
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

    // ---- engine side ----

    private static readonly HashSet<CanvasItem> Pending = new();
    private List<string> _drawn;

    /// <summary>The texts of the item's last draw (DrawString), in order: what it shows, for the host.</summary>
    internal IReadOnlyList<string> DrawnText => _drawn ?? (IReadOnlyList<string>)System.Array.Empty<string>();

    /// <summary>The end of a frame: the items that asked for a draw, and are still visible in the tree, draw.</summary>
    internal static void DrawPending()
    {
        CanvasItem[] items;
        lock (Pending)
        {
            items = [.. Pending];
            Pending.Clear();
        }
        foreach (var item in items)
            if (IsInstanceValid(item) && item.IsVisibleInTree())
            {
                item._drawn?.Clear();
                Runtime.Guard(item._Draw);
                Runtime.Guard(() => item.Draw?.Invoke());
            }
    }

    /// <summary>An item entering the tree draws, as in the engine.</summary>
    internal override void EnteredTree() => QueueRedraw();

    /// <summary>The position of the item on its canvas (a control's global position).</summary>
    internal virtual Vector2 CanvasPosition => default;

    /// <summary>Visible, and so are the canvas items above it, up to its canvas layer or window.</summary>
    internal bool IsVisibleInTree() => _visible && IsInsideTree() && ParentVisibleInTree();

    internal bool ParentVisibleInTree() => GetParent() switch
    {
        CanvasItem item => item.IsVisibleInTree(),
        CanvasLayer layer => layer.Visible,
        Window window => window.WindowVisible,
        _ => true,
    };

    /// <summary>visibility_changed on this item and on the visible canvas items below it whose visibility in tree changed.</summary>
    internal void VisibilityNotified(bool propagate)
    {
        QueueRedraw();
        VisibilityChangedInternally();
        Runtime.Guard(() => VisibilityChanged?.Invoke());
        if (propagate) PropagateVisibility(this);
    }

    internal static void PropagateVisibility(Node parent)
    {
        foreach (var child in parent.Children.ToArray())
            if (child is CanvasItem item && item._visible && item.IsInsideTree()) item.VisibilityNotified(true);
    }

    /// <summary>Hook for controls: the item itself was shown or hidden (its container sorts again).</summary>
    internal virtual void VisibleSet() { }

    /// <summary>Hook for controls: losing focus when hidden.</summary>
    internal virtual void VisibilityChangedInternally() { }

    private static Color White()
    {
        var c = new Color();
        c.R = c.G = c.B = c.A = 1;
        return c;
    }
}
