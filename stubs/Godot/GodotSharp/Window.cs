namespace Godot;

public partial class Window : Viewport
{
    public float ContentScaleFactor { get; set; }
    public Vector2I Position { get; set; }
    public string Title { get; set; }
    public void Popup(Rect2I? rect = default) { }
    public void PopupCentered(Vector2I? minsize = default) { }
}
