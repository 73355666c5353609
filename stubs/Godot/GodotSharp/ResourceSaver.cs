using System.IO;

namespace Godot;

public static partial class ResourceSaver
{
    /// <summary>Writes a text placeholder of the resource (its class; for a packed scene, its root node) at the path,
    /// or at its ResourcePath when none is given; the folder must exist.</summary>
    public static Error Save(Resource resource, string path = "", ResourceSaver.SaverFlags flags = ResourceSaver.SaverFlags.None)
    {
        if (resource == null) return Errors.InvalidParameter;
        if (string.IsNullOrEmpty(path)) path = resource.ResourcePath;
        if (string.IsNullOrEmpty(path)) return Errors.InvalidParameter;
        string text = resource is PackedScene scene
            ? $"[gd_scene format=3]\n\n[node name=\"{scene.PackedRoot?.Name ?? "Node3D"}\" type=\"{scene.PackedRoot?.GetType().Name ?? "Node3D"}\"]\n"
            : $"[gd_resource type=\"{resource.GetType().Name}\" format=3]\n\n[resource]\n";
        try { File.WriteAllText(ProjectSettings.GlobalizePath(path), text); }
        catch (IOException) { return Errors.CantOpen; }
        catch (System.UnauthorizedAccessException) { return Errors.CantOpen; }
        return Error.Ok;
    }

    [System.Flags]
    public enum SaverFlags : long
    {
        None = 0
    }
}
