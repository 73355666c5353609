namespace Godot;

public partial class RichTextLabel : Control
{
    private string _text = "";
    private readonly System.Text.StringBuilder _content = new();

    public bool BbcodeEnabled { get; set; }
    public bool FitContent { get; set; }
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
        }
    }
    public event RichTextLabel.MetaClickedEventHandler MetaClicked;
    public void AppendText(string bbcode) => _content.Append(bbcode);

    public delegate void MetaClickedEventHandler(Variant meta);

    // ---- for the host ----

    /// <summary>Everything shown: the text set and all appended since, with its BBCode as given.</summary>
    internal string Content => _content.ToString();
}
