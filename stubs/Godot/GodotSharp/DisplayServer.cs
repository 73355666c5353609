namespace Godot;

public static partial class DisplayServer
{
    /// <summary>The window's size: the stand-in has one 1280×720 window.</summary>
    internal const int WindowWidth = 1280, WindowHeight = 720;

    private static WindowMode _mode = WindowMode.Windowed;

    public static DisplayServer.WindowMode WindowGetMode(int windowId = 0) => _mode;
    /// <summary>
    /// Only records the mode and ignores windowId; unlike Godot, no window changes.
    /// </summary>
    public static void WindowSetMode(DisplayServer.WindowMode mode, int windowId = 0) => _mode = mode;

    public enum WindowMode : long
    {
        ExclusiveFullscreen = 4,
        Fullscreen = 3,
        Windowed = 0
    }
}
