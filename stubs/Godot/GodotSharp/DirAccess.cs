namespace Godot;

public partial class DirAccess : RefCounted
{
    public string[] GetDirectories() => default;
    public string[] GetFiles() => default;
    public static Error MakeDirRecursiveAbsolute(string path) => default;
    public static DirAccess Open(string path) => default;
}
