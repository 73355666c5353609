namespace Godot;

public partial class PanoramaSkyMaterial : Material
{
    public Texture2D Panorama { get; set; }
}
