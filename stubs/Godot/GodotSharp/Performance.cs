namespace Godot;

public static partial class Performance
{
    public static double GetMonitor(Performance.Monitor monitor) => default;

    public enum Monitor : long
    {
        MemoryStatic = 4,
        ObjectNodeCount = 9,
        TimeProcess = 1
    }
}
