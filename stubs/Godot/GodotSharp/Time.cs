using System;
using System.Diagnostics;

namespace Godot;

public static partial class Time
{
    // Monotonic clock counted from the start of the process (the engine's start).
    private static readonly long Origin = Stopwatch.GetTimestamp()
        - (long)(Math.Max(0, (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds) * Stopwatch.Frequency);

    public static ulong GetTicksMsec() => GetTicksUsec() / 1000;
    public static ulong GetTicksUsec() => (ulong)(Stopwatch.GetElapsedTime(Origin).Ticks / 10);
    public static string GetTimeStringFromSystem(bool utc = false) => (utc ? DateTime.UtcNow : DateTime.Now).ToString("HH:mm:ss");
}
