namespace Godot;

[System.Flags]
public enum MouseButtonMask : long
{
    Left = 1
}
