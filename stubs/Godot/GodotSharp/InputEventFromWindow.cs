namespace Godot;

public partial class InputEventFromWindow : InputEvent
{
}
