namespace Godot;

public partial class Slider : Range
{
    /// <summary>Sliders step by 1 and take the focus by default.</summary>
    public Slider()
    {
        Step = 1;
        FocusMode = FocusAll;
    }
}
