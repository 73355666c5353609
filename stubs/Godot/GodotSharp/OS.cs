namespace Godot;

public static partial class OS
{
    public static Key FindKeycodeFromString(string @string) => default;
    public static string[] GetCmdlineUserArgs() => default;
    public static string GetExecutablePath() => default;
    public static string GetKeycodeString(Key code) => default;
    public static bool HasFeature(string tagName) => default;
    public static Error ShellOpen(string uri) => default;
}
