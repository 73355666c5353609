namespace Godot;

public partial class Sky : Resource
{
    /// <summary>
    /// This defaults to 0 here, while Godot's default is Size256.
    /// </summary>
    public Sky.RadianceSizeEnum RadianceSize { get; set; }
    public Material SkyMaterial { get; set; }

    public enum RadianceSizeEnum : long
    {
        Size256 = 3
    }
}
