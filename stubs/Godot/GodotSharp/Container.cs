using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Container : Control
{
    /// <summary>Containers let the mouse pass to what is below them.</summary>
    public Container() => MouseFilter = MouseFilterEnum.Pass;

    public new partial class MethodName : Control.MethodName
    {
    }

    // ---- engine side: a container places and sizes its visible child controls (a plain one places none) ----

    internal override void ChildOrderChanged() => UpdateMinimum();

    internal override void PlaceChildren() { }

    /// <summary>The child controls a container sorts: the visible ones.</summary>
    internal List<Control> Sorted => Children.OfType<Control>().Where(c => c.Visible).ToList();

    /// <summary>The largest minimum size of the sorted children.</summary>
    internal Vector2 LargestChild()
    {
        float width = 0, height = 0;
        foreach (var child in Sorted)
        {
            var minimum = child.GetCombinedMinimumSize();
            width = System.Math.Max(width, minimum.X);
            height = System.Math.Max(height, minimum.Y);
        }
        return Vec.V2(width, height);
    }

    /// <summary>fit_child_in_rect: the child fills the rect on an axis where it fills, else takes its minimum at the start, centre or end.</summary>
    internal static void FitChild(Control child, Vector2 at, Vector2 size)
    {
        var minimum = child.GetCombinedMinimumSize();
        (at.X, size.X) = Shrink(child.SizeFlagsHorizontal, at.X, size.X, minimum.X);
        (at.Y, size.Y) = Shrink(child.SizeFlagsVertical, at.Y, size.Y, minimum.Y);
        child.Position = at;
        child.Size = size;
    }

    private static (float, float) Shrink(SizeFlags flags, float at, float size, float minimum)
    {
        if ((flags & SizeFlags.Fill) != 0) return (at, size);
        if ((flags & SizeFlags.ShrinkEnd) != 0) return (at + size - minimum, minimum);
        if ((flags & SizeFlags.ShrinkCenter) != 0) return (at + (float)System.Math.Floor((size - minimum) / 2), minimum);
        return (at, minimum);
    }

    /// <summary>
    /// The lengths of a row of parts with these minimums in a space, as the engine shares it: the parts that expand
    /// share what the others leave equally, but none below its minimum (it then keeps its minimum and leaves the share).
    /// </summary>
    internal static float[] Stretch(float[] minimums, bool[] expand, float space)
    {
        var lengths = (float[])minimums.Clone();
        var stretching = Enumerable.Range(0, minimums.Length).Where(i => expand[i]).ToList();
        float free = space - Enumerable.Range(0, minimums.Length).Where(i => !expand[i]).Sum(i => minimums[i]);
        while (stretching.Count > 0)
        {
            float share = free / stretching.Count;
            var tooBig = stretching.Where(i => minimums[i] > share).ToList();
            if (tooBig.Count == 0)
            {
                foreach (int i in stretching) lengths[i] = share;
                break;
            }
            foreach (int i in tooBig)
            {
                stretching.Remove(i);
                free -= minimums[i];
            }
        }
        return lengths;
    }
}
