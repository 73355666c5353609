namespace Godot;

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}
