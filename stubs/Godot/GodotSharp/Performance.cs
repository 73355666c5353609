namespace Godot;

public static partial class Performance
{
    /// <summary>Plain values: the managed heap for static memory, the nodes in the running tree, the seconds the last frame's
    /// _Process took; 0 for what only a renderer would count.</summary>
    public static double GetMonitor(Performance.Monitor monitor) => monitor switch
    {
        Monitor.MemoryStatic => System.GC.GetTotalMemory(false),
        Monitor.ObjectNodeCount => SceneTree.Current is { } tree ? tree.Root.FindChildren("*", "", true, false).Count + 1 : 0,
        Monitor.TimeProcess => SceneTree.Current?.ProcessSeconds ?? 0,
        _ => 0,
    };

    public enum Monitor : long
    {
        MemoryStatic = 4,
        ObjectNodeCount = 9,
        TimeProcess = 1
    }
}
