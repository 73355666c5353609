/*
 * Builds a control for choosing one palette colour for each of four outfit parts: a row of toggle
 * tabs picks the part being edited, and a grid of colour swatches assigns a palette index to it.
 * The constructor unpacks the incoming look into _parts, and _part holds the active tab. Picking a
 * swatch writes into that slot, re-highlights the grid and raises Changed with the repacked value.
 */
using Godot;
using Elderfalls.Shared;

namespace JuegoMmo;

public partial class OutfitPicker : VBoxContainer
{
    private static readonly Color Gold = new(1f, 0.82f, 0.4f, 1f);

    /// <summary>
    /// One palette index per part, in the order Look.Unpack returns them and Value hands them back
    /// to Look.Pack.
    /// </summary>
    private readonly int[] _parts;

    public event System.Action<int> Changed;

    /// <summary>
    /// Index of the part tab being edited; the constructor's SelectPart(1) sets it again once the
    /// tabs exist, so the tab highlight matches.
    /// </summary>
    private int _part = 1;
    private readonly Button[] _partButtons = new Button[4];
    private readonly Button[] _swatches = new Button[Look.Palette.Length];

    public OutfitPicker(int look)
    {
        _parts = Look.Unpack(look);
        AddThemeConstantOverride("separation", 6);

        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 4);
        AddChild(tabs);
        for (int i = 0; i < 4; i++)
        {
            // Copy of the loop variable, so each handler keeps its own part rather than the last
            // value of i.
            int part = i;
            var btn = new Button { Text = Look.PartNames[i], ToggleMode = true, FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(92, 30) };
            btn.AddThemeFontSizeOverride("font_size", 13);
            btn.Pressed += () => SelectPart(part);
            _partButtons[i] = btn;
            tabs.AddChild(btn);
        }

        // Swatches wrap every 19 columns, so a 38-colour palette would fill two rows.
        var grid = new GridContainer { Columns = 19 };
        grid.AddThemeConstantOverride("h_separation", 2);
        grid.AddThemeConstantOverride("v_separation", 2);
        AddChild(grid);
        for (int i = 0; i < Look.Palette.Length; i++)
        {
            int index = i;
            var (r, g, b) = Look.Palette[i];
            var swatch = new Button { CustomMinimumSize = new Vector2(18, 18), FocusMode = Control.FocusModeEnum.None };
            swatch.AddThemeStyleboxOverride("normal", Swatch(new Color(r, g, b, 1f), false));
            swatch.AddThemeStyleboxOverride("hover", Swatch(new Color(r, g, b, 1f), true));
            // Hover and pressed styles stay lit permanently; MarkSelected only swaps the normal
            // style.
            swatch.AddThemeStyleboxOverride("pressed", Swatch(new Color(r, g, b, 1f), true));
            swatch.Pressed += () => Pick(index);
            _swatches[i] = swatch;
            grid.AddChild(swatch);
        }
        SelectPart(1);
    }

    /// <summary>El aspecto actual empaquetado, listo para guardar o aplicar.</summary>
    public int Value => Look.Pack(_parts[0], _parts[1], _parts[2], _parts[3]);

    private static StyleBoxFlat Swatch(Color c, bool lit) => new()
    {
        BgColor = c,
        BorderColor = lit ? Gold : new Color(0, 0, 0, 0.7f),
        BorderWidthLeft = lit ? 2 : 1, BorderWidthRight = lit ? 2 : 1,
        BorderWidthTop = lit ? 2 : 1, BorderWidthBottom = lit ? 2 : 1,
    };

    private void SelectPart(int part)
    {
        _part = part;
        // Forces exactly one tab pressed, so clicking the active tab again, which toggle mode
        // would release, leaves it pressed.
        for (int i = 0; i < 4; i++) _partButtons[i].ButtonPressed = i == part;
        MarkSelected();
    }

    private void Pick(int index)
    {
        _parts[_part] = index;
        MarkSelected();
        Changed?.Invoke(Value);
    }

    private void MarkSelected()
    {
        for (int i = 0; i < _swatches.Length; i++)
        {
            var (r, g, b) = Look.Palette[i];
            // Only the swatch whose index equals the current part's stored colour gets the gold,
            // two-pixel border.
            _swatches[i].AddThemeStyleboxOverride("normal", Swatch(new Color(r, g, b, 1f), i == _parts[_part]));
        }
    }
}
