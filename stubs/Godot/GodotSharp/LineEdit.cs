namespace Godot;

public partial class LineEdit : Control
{
    public bool ClearButtonEnabled { get; set; }
    public int MaxLength { get; set; }
    public string PlaceholderText { get; set; }
    public bool Secret { get; set; }
    public string Text { get; set; }
    public event LineEdit.TextChangedEventHandler TextChanged;
    public event LineEdit.TextSubmittedEventHandler TextSubmitted;
    public void Clear() { }
    public bool HasSelection() => default;

    public delegate void TextChangedEventHandler(string newText);

    public delegate void TextSubmittedEventHandler(string newText);
}
