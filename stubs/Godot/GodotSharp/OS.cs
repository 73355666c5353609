using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public static partial class OS
{
    /// <summary>The arguments after "--" on the command line; set by the host or a test.</summary>
    internal static string[] CmdlineUserArgs { get; set; } = [];

    // The engine's names where they differ from the enum's (the rest are the enum's own names).
    private static readonly Dictionary<Key, string> KeyNames = new()
    {
        [Key.Pageup] = "PageUp", [Key.Pagedown] = "PageDown", [Key.Bracketleft] = "BracketLeft", [Key.Bracketright] = "BracketRight",
    };

    public static Key FindKeycodeFromString(string @string)
    {
        string wanted = @string.Replace(" ", "").ToLowerInvariant();
        foreach (Key key in Enum.GetValues<Key>())
            if (key != Key.None && GetKeycodeString(key).Replace(" ", "").ToLowerInvariant() == wanted) return key;
        return @string.Length == 1 ? (Key)char.ToUpperInvariant(@string[0]) : Key.None;
    }

    public static string[] GetCmdlineUserArgs() => CmdlineUserArgs.ToArray();
    public static string GetExecutablePath() => System.Environment.ProcessPath ?? "";

    public static string GetKeycodeString(Key code)
    {
        if (KeyNames.TryGetValue(code, out string name)) return name;
        if (Enum.IsDefined(code) && code != Key.None)
        {
            name = code.ToString();
            if (name.Length == 4 && name.StartsWith("Key")) return name[3..];
            return name.StartsWith("Kp") && name.Length > 2 ? "Kp " + name[2..] : name;
        }
        return code is > Key.None and < (Key)0x10FFFF ? char.ConvertFromUtf32((int)code).ToUpperInvariant() : "";
    }

    /// <summary>The game runs from its sources, as in the editor.</summary>
    public static bool HasFeature(string tagName) => tagName == "editor";

    /// <summary>The stand-in for the system's browser: prints the address it was asked to open (no network).</summary>
    public static Error ShellOpen(string uri)
    {
        Console.Out.WriteLine("Abriendo en el navegador: " + uri);
        return Error.Ok;
    }
}
