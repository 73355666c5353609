using System.Diagnostics;

namespace Godot;

public static partial class Engine
{
    private static long _secondStart = Stopwatch.GetTimestamp();
    private static int _framesThisSecond;
    private static double _fps;

    /// <summary>The main loop (the SceneTree) that the runtime or the host runs.</summary>
    internal static MainLoop CurrentMainLoop { get; set; }

    /// <summary>The host calls this once per frame drawn; the frame rate is the count over the last whole second.</summary>
    internal static void FrameDrawn()
    {
        _framesThisSecond++;
        double elapsed = Stopwatch.GetElapsedTime(_secondStart).TotalSeconds;
        if (elapsed < 1) return;
        _fps = _framesThisSecond / elapsed;
        _framesThisSecond = 0;
        _secondStart = Stopwatch.GetTimestamp();
    }

    public static double GetFramesPerSecond() => System.Math.Round(_fps);
    public static MainLoop GetMainLoop() => CurrentMainLoop;
}
