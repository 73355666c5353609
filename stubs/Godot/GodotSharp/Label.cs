namespace Godot;

public partial class Label : Control
{
    /// <summary>Labels let the mouse through.</summary>
    public Label() => MouseFilter = MouseFilterEnum.Ignore;

    private string _text = "";
    private TextServer.AutowrapMode _autowrap;
    private TextServer.OverrunBehavior _overrun;

    public TextServer.AutowrapMode AutowrapMode
    {
        get => _autowrap;
        set { _autowrap = value; UpdateMinimum(); }
    }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public string Text
    {
        get => _text;
        set
        {
            if (_text == (value ?? "")) return;
            _text = value ?? "";
            UpdateMinimum();
        }
    }
    public TextServer.OverrunBehavior TextOverrunBehavior
    {
        get => _overrun;
        set { _overrun = value; UpdateMinimum(); }
    }
    public VerticalAlignment VerticalAlignment { get; set; }

    // ---- engine side: the minimum size of its text (a wrapping label: as high as the text wrapped at its width) ----

    internal override Vector2 OwnMinimumSize()
    {
        if (_autowrap != default) return Vec.V2(0, WrappedHeight(_text, System.Math.Max(Size.X, CustomMinimumSize.X)));
        var size = TextSize(_text);
        return _overrun != default ? Vec.V2(System.Math.Min(size.X, 3 * CharWidth), size.Y) : size;
    }

    internal override void SizeChanged()
    {
        if (_autowrap != default) UpdateMinimum();
    }
}
