namespace Godot;

public sealed partial class ScriptPathAttribute : System.Attribute
{
    /// <summary>
    /// The stored path is internal here, unlike Godot, where Path is a public property.
    /// </summary>
    public ScriptPathAttribute(string path) => Path = path;

    /// <summary>The script's res:// path.</summary>
    internal string Path { get; }
}
