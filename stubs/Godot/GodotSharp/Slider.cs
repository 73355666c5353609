namespace Godot;

public partial class Slider : Range
{
}
