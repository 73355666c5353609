namespace Godot;

public partial class CanvasLayer : Node
{
    private bool _visible = true;

    public int Layer { get; set; } = 1;
    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (IsInsideTree()) CanvasItem.PropagateVisibility(this);
        }
    }
}
