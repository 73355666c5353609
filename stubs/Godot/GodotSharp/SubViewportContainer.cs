namespace Godot;

public partial class SubViewportContainer : Container
{
    public bool Stretch { get; set; }
    public int StretchShrink { get; set; }
}
