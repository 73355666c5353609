namespace Godot;

public partial class ScrollContainer : Container
{
    private ScrollMode _horizontal = ScrollMode.Auto, _vertical = ScrollMode.Auto;

    /// <summary>A scroll container clips what it holds.</summary>
    public ScrollContainer() => ClipContents = true;

    public ScrollContainer.ScrollMode HorizontalScrollMode
    {
        get => _horizontal;
        set { _horizontal = value; UpdateMinimum(); }
    }
    public ScrollContainer.ScrollMode VerticalScrollMode
    {
        get => _vertical;
        set { _vertical = value; UpdateMinimum(); }
    }

    public enum ScrollMode : long
    {
        Auto = 1,
        Disabled = 0
    }

    // ---- engine side: the child at the top left (no scrolling is kept), at least as large as the container;
    // the container's minimum is the child's on an axis that does not scroll ----

    internal override Vector2 OwnMinimumSize()
    {
        var largest = LargestChild();
        return Vec.V2(_horizontal == ScrollMode.Disabled ? largest.X : 0, _vertical == ScrollMode.Disabled ? largest.Y : 0);
    }

    internal override void PlaceChildren()
    {
        var size = Size;
        foreach (var child in Sorted)
        {
            var minimum = child.GetCombinedMinimumSize();
            FitChild(child, default, Vec.V2(System.Math.Max(size.X, minimum.X), System.Math.Max(size.Y, minimum.Y)));
        }
    }
}
