namespace Godot;

public partial class FlowContainer : Container
{
    private float _height;

    // ---- engine side: the children in lines at their minimum sizes, a new line where the next does not fit ----

    internal override Vector2 OwnMinimumSize() => Vec.V2(LargestChild().X, _height);

    internal override void PlaceChildren()
    {
        int hSeparation = ThemeConstant("h_separation", 4), vSeparation = ThemeConstant("v_separation", 4);
        float width = Size.X, x = 0, y = 0, line = 0;
        foreach (var child in Sorted)
        {
            var minimum = child.GetCombinedMinimumSize();
            if (x > 0 && x + minimum.X > width)
            {
                y += line + vSeparation;
                x = line = 0;
            }
            FitChild(child, Vec.V2(x, y), minimum);
            x += minimum.X + hSeparation;
            line = System.Math.Max(line, minimum.Y);
        }
        if (y + line != _height)
        {
            _height = y + line;
            UpdateMinimum();
        }
    }
}
