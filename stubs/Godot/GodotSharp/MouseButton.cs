namespace Godot;

/// <summary>
/// Godot's MouseButton also has None, WheelLeft, WheelRight, Xbutton1 and Xbutton2.
/// </summary>
public enum MouseButton : long
{
    Left = 1,
    Middle = 3,
    Right = 2,
    WheelDown = 5,
    WheelUp = 4
}
