namespace Godot;

public partial class Button : BaseButton
{
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public bool Flat { get; set; }
    public string Text { get; set; } = "";
}
