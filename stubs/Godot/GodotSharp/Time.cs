namespace Godot;

public static partial class Time
{
    public static ulong GetTicksMsec() => default;
    public static ulong GetTicksUsec() => default;
    public static string GetTimeStringFromSystem(bool utc = false) => default;
}
