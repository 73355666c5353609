namespace Godot;

public static partial class ProjectSettings
{
    public static string GlobalizePath(string path) => default;
}
