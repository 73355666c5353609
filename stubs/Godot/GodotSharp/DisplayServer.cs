namespace Godot;

public static partial class DisplayServer
{
    public static DisplayServer.WindowMode WindowGetMode(int windowId = 0) => default;
    public static void WindowSetMode(DisplayServer.WindowMode mode, int windowId = 0) { }

    public enum WindowMode : long
    {
        ExclusiveFullscreen = 4,
        Fullscreen = 3,
        Windowed = 0
    }
}
