namespace Godot;

public partial class CenterContainer : Container
{
    // ---- engine side: each child at its minimum size in the middle ----

    internal override Vector2 OwnMinimumSize() => LargestChild();

    internal override void PlaceChildren()
    {
        var size = Size;
        foreach (var child in Sorted)
        {
            var minimum = child.GetCombinedMinimumSize();
            child.Position = Vec.V2((float)System.Math.Floor((size.X - minimum.X) / 2), (float)System.Math.Floor((size.Y - minimum.Y) / 2));
            child.Size = minimum;
        }
    }
}
