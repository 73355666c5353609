namespace Godot;

public partial class PanelContainer : Container
{
    /// <summary>A panel stops the mouse, unlike other containers.</summary>
    public PanelContainer() => MouseFilter = MouseFilterEnum.Stop;

    public new partial class MethodName : Container.MethodName
    {
    }

    // ---- engine side: each child fills the panel within its stylebox's content margins ----

    private (Vector2 TopLeft, Vector2 Total) Margins()
    {
        if (GetThemeStylebox("panel") is not { } box) return default;
        // Negative content margins count as 0 here, while the engine's stylebox falls back to its
        // own style margin for them.
        float left = System.Math.Max(0, box.ContentMarginLeft), top = System.Math.Max(0, box.ContentMarginTop);
        return (Vec.V2(left, top), Vec.V2(left + System.Math.Max(0, box.ContentMarginRight), top + System.Math.Max(0, box.ContentMarginBottom)));
    }

    internal override Vector2 OwnMinimumSize()
    {
        var largest = LargestChild();
        var (_, total) = Margins();
        return Vec.V2(largest.X + total.X, largest.Y + total.Y);
    }

    internal override void PlaceChildren()
    {
        var (topLeft, total) = Margins();
        var size = Size;
        foreach (var child in Sorted) FitChild(child, topLeft, Vec.V2(size.X - total.X, size.Y - total.Y));
    }
}
