namespace Godot;

public partial class InputEventMouse : InputEventWithModifiers
{
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 GlobalPosition { get; set; }
    public Vector2 Position { get; set; }
}
