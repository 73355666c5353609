namespace Godot;

public partial class CanvasLayer : Node
{
    public int Layer { get; set; }
    public bool Visible { get; set; }
}
