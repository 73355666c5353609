namespace Godot;

public sealed partial class ExportAttribute : System.Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "")
    {
        Hint = hint;
        HintString = hintString;
    }

    /// <summary>
    /// Public in Godot; internal here, as is HintString.
    /// </summary>
    internal PropertyHint Hint { get; }
    internal string HintString { get; }
}
