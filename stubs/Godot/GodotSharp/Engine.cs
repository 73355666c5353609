namespace Godot;

public static partial class Engine
{
    public static double GetFramesPerSecond() => default;
    public static MainLoop GetMainLoop() => default;
}
