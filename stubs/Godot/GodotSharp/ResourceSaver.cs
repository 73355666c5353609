namespace Godot;

public static partial class ResourceSaver
{
    public static Error Save(Resource resource, string path = "", ResourceSaver.SaverFlags flags = ResourceSaver.SaverFlags.None) => default;

    [System.Flags]
    public enum SaverFlags : long
    {
        None = 0
    }
}
