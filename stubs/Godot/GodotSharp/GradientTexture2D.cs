/*
 * Width and height default to 0 here, not Godot's 64, and FillTo defaults to zero, not (1, 0).
 */
namespace Godot;

public partial class GradientTexture2D : Texture2D
{
    public GradientTexture2D.FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; }
    public Gradient Gradient { get; set; }
    public int Height { get; set; }
    public int Width { get; set; }

    public enum FillEnum : long
    {
        Radial = 1
    }
}
