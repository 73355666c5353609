namespace Godot;

public sealed partial class ScriptPathAttribute : System.Attribute
{
    public ScriptPathAttribute(string path) { }
}
