namespace Godot;

public partial class HSlider : Slider
{
}
