namespace Godot;

public partial class TextureRect : Control
{
    public TextureRect.ExpandModeEnum ExpandMode { get; set; }
    public TextureRect.StretchModeEnum StretchMode { get; set; }
    public Texture2D Texture { get; set; }

    public enum ExpandModeEnum : long
    {
        IgnoreSize = 1
    }

    public enum StretchModeEnum : long
    {
        KeepAspect = 4,
        KeepAspectCentered = 5,
        KeepAspectCovered = 6
    }
}
