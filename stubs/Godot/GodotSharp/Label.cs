namespace Godot;

public partial class Label : Control
{
    /// <summary>Labels let the mouse through.</summary>
    public Label() => MouseFilter = MouseFilterEnum.Ignore;

    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public string Text { get; set; } = "";
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
}
