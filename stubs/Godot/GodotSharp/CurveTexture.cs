namespace Godot;

public partial class CurveTexture : Texture2D
{
    /// <summary>
    /// Only stored here; unlike Godot, no texture is generated from the curve.
    /// </summary>
    public Curve Curve { get; set; }
}
