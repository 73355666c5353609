using System;
using System.IO;
using System.Linq;

namespace Godot;

/// <summary>A folder on the real file system (res:// and user:// through GlobalizePath).</summary>
public partial class DirAccess : RefCounted
{
    private string _dir;

    public string[] GetDirectories() => Names(Directory.GetDirectories(_dir));
    public string[] GetFiles() => Names(Directory.GetFiles(_dir));

    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Errors.CantCreate; }
    }

    /// <summary>Null when the folder doesn't exist.</summary>
    public static DirAccess Open(string path)
    {
        string dir = ProjectSettings.GlobalizePath(path);
        return Directory.Exists(dir) ? new DirAccess { _dir = dir } : null;
    }

    // Names only, hidden entries left out, sorted as the engine sorts them.
    private static string[] Names(string[] paths) =>
        paths.Select(Path.GetFileName).Where(n => !n.StartsWith('.')).Order(StringComparer.Ordinal).ToArray();
}
