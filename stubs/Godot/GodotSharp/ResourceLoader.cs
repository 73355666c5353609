namespace Godot;

public static partial class ResourceLoader
{
    public static bool Exists(string path, string typeHint = "") => default;
    public static string[] GetDependencies(string path) => default;
    public static bool HasCached(string path) => default;
    public static Resource LoadThreadedGet(string path) => default;
    public static ResourceLoader.ThreadLoadStatus LoadThreadedGetStatus(string path, Godot.Collections.Array progress = null) => default;
    public static Error LoadThreadedRequest(string path, string typeHint = "", bool useSubThreads = false, ResourceLoader.CacheMode cacheMode = ResourceLoader.CacheMode.Reuse) => default;

    public enum CacheMode : long
    {
        Reuse = 1
    }

    public enum ThreadLoadStatus : long
    {
        InProgress = 1,
        Loaded = 3
    }
}
