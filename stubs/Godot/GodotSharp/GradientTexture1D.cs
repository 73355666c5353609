/*
 * Width defaults to 0 here; Godot's default is 256.
 */
namespace Godot;

public partial class GradientTexture1D : Texture2D
{
    public Gradient Gradient { get; set; }
    public int Width { get; set; }
}
