namespace Godot;

public partial class RichTextLabel : Control
{
    public bool BbcodeEnabled { get; set; }
    public bool FitContent { get; set; }
    public bool MetaUnderlined { get; set; }
    public bool ScrollActive { get; set; }
    public bool ScrollFollowing { get; set; }
    public string Text { get; set; }
    public event RichTextLabel.MetaClickedEventHandler MetaClicked;
    public void AppendText(string bbcode) { }

    public delegate void MetaClickedEventHandler(Variant meta);
}
