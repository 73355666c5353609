namespace Godot;

public sealed partial class ExportAttribute : System.Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}
