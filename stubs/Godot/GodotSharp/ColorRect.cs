namespace Godot;

public partial class ColorRect : Control
{
    /// <summary>
    /// Starts zero here; Godot's default is white.
    /// </summary>
    public Color Color { get; set; }
}
