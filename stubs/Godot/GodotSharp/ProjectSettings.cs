using System;
using System.IO;

namespace Godot;

public static partial class ProjectSettings
{
    private static string _resourceRoot;
    private static string _userRoot;
    private static bool _userMade;

    /// <summary>The folder that res:// names (the repository's src/). Found from the running assembly unless set.</summary>
    internal static string ResourceRoot
    {
        get => _resourceRoot ??= FindResourceRoot();
        set => _resourceRoot = value == null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
    }

    /// <summary>The folder that user:// names: ELDERFALLS_USER_DIR, else a folder under the system temp dir. Made on first use.</summary>
    internal static string UserRoot
    {
        get
        {
            _userRoot ??= Path.TrimEndingDirectorySeparator(Path.GetFullPath(
                System.Environment.GetEnvironmentVariable("ELDERFALLS_USER_DIR") is { Length: > 0 } dir
                    ? dir : Path.Combine(Path.GetTempPath(), "elderfalls-user-" + System.Environment.UserName)));
            if (!_userMade) { Directory.CreateDirectory(_userRoot); _userMade = true; }
            return _userRoot;
        }
        set { _userRoot = value == null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(value)); _userMade = false; }
    }

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return ResourceRoot + path[5..];
        if (path.StartsWith("user://")) return UserRoot + path[6..];
        return path;
    }

    private static string FindResourceRoot()
    {
        foreach (string start in new[] { Path.GetDirectoryName(typeof(ProjectSettings).Assembly.Location), AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (var dir = string.IsNullOrEmpty(start) ? null : new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "src", "JuegoMmo.csproj")))
                    return Path.Combine(dir.FullName, "src");
        return Path.TrimEndingDirectorySeparator(Directory.GetCurrentDirectory());
    }
}
