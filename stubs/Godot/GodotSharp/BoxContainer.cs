using System.Linq;

namespace Godot;

public partial class BoxContainer : Container
{
    private AlignmentMode _alignment;

    public BoxContainer.AlignmentMode Alignment
    {
        get => _alignment;
        set { _alignment = value; QueueLayout(); }
    }

    /// <summary>
    /// Lacks the engine's Begin member (0), which is also the default here.
    /// </summary>
    public enum AlignmentMode : long
    {
        Center = 1,
        End = 2
    }

    // ---- engine side: the children one after another, by their minimum sizes, "separation" apart (4 by default) ----

    private bool Vertical => this is VBoxContainer;

    private static float Along(Vector2 v, bool vertical) => vertical ? v.Y : v.X;

    private static Vector2 Make(float along, float across, bool vertical) => vertical ? Vec.V2(across, along) : Vec.V2(along, across);

    /// <summary>
    /// Only a VBoxContainer counts as vertical here; the engine's settable Vertical property is
    /// missing, so a plain BoxContainer stays horizontal.
    /// </summary>
    internal override Vector2 OwnMinimumSize()
    {
        var children = Sorted;
        float along = ThemeConstant("separation", 4) * System.Math.Max(0, children.Count - 1), across = 0;
        foreach (var child in children)
        {
            var minimum = child.GetCombinedMinimumSize();
            along += Along(minimum, Vertical);
            across = System.Math.Max(across, Along(minimum, !Vertical));
        }
        return Make(along, across, Vertical);
    }

    internal override void PlaceChildren()
    {
        var children = Sorted;
        if (children.Count == 0) return;
        int separation = ThemeConstant("separation", 4);
        var size = Size;
        var minimums = children.Select(c => Along(c.GetCombinedMinimumSize(), Vertical)).ToArray();
        var expand = children.Select(c => ((Vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0).ToArray();
        float space = Along(size, Vertical) - separation * (children.Count - 1);
        var lengths = Stretch(minimums, expand, space);
        float at = 0, free = space - lengths.Sum();
        if (!expand.Any(e => e) && free > 0)
            at = _alignment == AlignmentMode.Center ? (float)System.Math.Floor(free / 2) : _alignment == AlignmentMode.End ? free : 0;
        for (int i = 0; i < children.Count; i++)
        {
            FitChild(children[i], Make(at, 0, Vertical), Make(lengths[i], Along(size, !Vertical), Vertical));
            at += lengths[i] + separation;
        }
    }
}
