namespace Godot;

public partial class StyleBoxTexture : StyleBox
{
    public Texture2D Texture { get; set; }
    public float TextureMarginBottom { get; set; }
    public float TextureMarginLeft { get; set; }
    public float TextureMarginRight { get; set; }
    public float TextureMarginTop { get; set; }
}
