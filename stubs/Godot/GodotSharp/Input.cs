namespace Godot;

public static partial class Input
{
    public static bool IsKeyPressed(Key keycode) => default;
    public static bool IsPhysicalKeyPressed(Key keycode) => default;
    public static void ParseInputEvent(InputEvent @event) { }
}
