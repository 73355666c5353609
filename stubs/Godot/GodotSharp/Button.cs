namespace Godot;

public partial class Button : BaseButton
{
    public HorizontalAlignment Alignment { get; set; }
    public bool Flat { get; set; }
    public string Text { get; set; }
}
