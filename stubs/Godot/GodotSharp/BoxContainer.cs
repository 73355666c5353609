namespace Godot;

public partial class BoxContainer : Container
{
    public BoxContainer.AlignmentMode Alignment { get; set; }

    public enum AlignmentMode : long
    {
        Center = 1,
        End = 2
    }
}
