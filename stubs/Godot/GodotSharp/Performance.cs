namespace Godot;

public static partial class Performance
{
    /// <summary>Plain values: the managed heap for static memory, 0 for what only a renderer or the tree would count.</summary>
    public static double GetMonitor(Performance.Monitor monitor) => monitor == Monitor.MemoryStatic ? System.GC.GetTotalMemory(false) : 0;

    public enum Monitor : long
    {
        MemoryStatic = 4,
        ObjectNodeCount = 9,
        TimeProcess = 1
    }
}
