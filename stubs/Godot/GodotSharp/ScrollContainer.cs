namespace Godot;

public partial class ScrollContainer : Container
{
    public ScrollContainer.ScrollMode HorizontalScrollMode { get; set; }
    public ScrollContainer.ScrollMode VerticalScrollMode { get; set; }

    public enum ScrollMode : long
    {
        Auto = 1,
        Disabled = 0
    }
}
