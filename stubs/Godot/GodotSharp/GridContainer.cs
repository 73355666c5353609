using System.Linq;

namespace Godot;

public partial class GridContainer : Container
{
    private int _columns = 1;

    public int Columns
    {
        get => _columns;
        // Values below 1 are stored here and treated as 1 when the cells are counted; Godot
        // rejects them with an error.
        set { _columns = value; UpdateMinimum(); }
    }

    // ---- engine side: the children in rows of Columns cells; each column as wide and each row as high as its largest child ----

    private (float[] Widths, float[] Heights, bool[] ExpandColumns, bool[] ExpandRows) Cells()
    {
        var children = Sorted;
        int columns = System.Math.Max(1, System.Math.Min(_columns, children.Count)), rows = (children.Count + columns - 1) / columns;
        var widths = new float[columns];
        var heights = new float[rows];
        bool[] expandColumns = new bool[columns], expandRows = new bool[rows];
        for (int i = 0; i < children.Count; i++)
        {
            var minimum = children[i].GetCombinedMinimumSize();
            int column = i % columns, row = i / columns;
            widths[column] = System.Math.Max(widths[column], minimum.X);
            heights[row] = System.Math.Max(heights[row], minimum.Y);
            expandColumns[column] |= (children[i].SizeFlagsHorizontal & SizeFlags.Expand) != 0;
            expandRows[row] |= (children[i].SizeFlagsVertical & SizeFlags.Expand) != 0;
        }
        return (widths, heights, expandColumns, expandRows);
    }

    internal override Vector2 OwnMinimumSize()
    {
        var (widths, heights, _, _) = Cells();
        return Vec.V2(widths.Sum() + ThemeConstant("h_separation", 4) * System.Math.Max(0, widths.Length - 1),
            heights.Sum() + ThemeConstant("v_separation", 4) * System.Math.Max(0, heights.Length - 1));
    }

    internal override void PlaceChildren()
    {
        var children = Sorted;
        if (children.Count == 0) return;
        var (widths, heights, expandColumns, expandRows) = Cells();
        int hSeparation = ThemeConstant("h_separation", 4), vSeparation = ThemeConstant("v_separation", 4);
        var size = Size;
        widths = Stretch(widths, expandColumns, size.X - hSeparation * (widths.Length - 1));
        heights = Stretch(heights, expandRows, size.Y - vSeparation * (heights.Length - 1));
        float y = 0;
        for (int row = 0, i = 0; row < heights.Length; row++)
        {
            float x = 0;
            for (int column = 0; column < widths.Length && i < children.Count; column++, i++)
            {
                FitChild(children[i], Vec.V2(x, y), Vec.V2(widths[column], heights[row]));
                x += widths[column] + hSeparation;
            }
            y += heights[row] + vSeparation;
        }
    }
}
