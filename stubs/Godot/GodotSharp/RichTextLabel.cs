namespace Godot;

public partial class RichTextLabel : Control
{
    private string _text = "";
    private readonly System.Text.StringBuilder _content = new();

    public bool BbcodeEnabled { get; set; }
    private bool _fit;

    public bool FitContent
    {
        get => _fit;
        set { _fit = value; UpdateMinimum(); }
    }
    public bool MetaUnderlined { get; set; } = true;
    public bool ScrollActive { get; set; } = true;
    public bool ScrollFollowing { get; set; }
    /// <summary>The text as set (what AppendText adds is not part of it, as in the engine).</summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            _content.Clear().Append(_text);
            if (_fit) UpdateMinimum();
        }
    }
    public event RichTextLabel.MetaClickedEventHandler MetaClicked;
    public void AppendText(string bbcode)
    {
        _content.Append(bbcode);
        if (_fit) UpdateMinimum();
    }

    public delegate void MetaClickedEventHandler(Variant meta);

    // ---- engine side: fitting its content, as high as its text (without tags) wrapped at its width ----

    internal override Vector2 OwnMinimumSize() =>
        _fit ? Vec.V2(0, WrappedHeight(System.Text.RegularExpressions.Regex.Replace(Content, @"\[/?[a-z_]+(=[^\]]*)?\]", ""), Size.X)) : default;

    internal override void SizeChanged()
    {
        if (_fit) UpdateMinimum();
    }

    // ---- for the host ----

    /// <summary>Everything shown: the text set and all appended since, with its BBCode as given.</summary>
    internal string Content => _content.ToString();
}
