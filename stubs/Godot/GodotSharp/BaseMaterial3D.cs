namespace Godot;

public partial class BaseMaterial3D : Material
{
    /// <summary>
    /// Starts as transparent black here; Godot's default is opaque white.
    /// </summary>
    public Color AlbedoColor { get; set; }
    public Texture2D AlbedoTexture { get; set; }
    public BaseMaterial3D.BillboardModeEnum BillboardMode { get; set; }
    public BaseMaterial3D.BlendModeEnum BlendMode { get; set; }
    public BaseMaterial3D.CullModeEnum CullMode { get; set; }
    public bool DisableReceiveShadows { get; set; }
    public Color Emission { get; set; }
    public bool EmissionEnabled { get; set; }
    public float EmissionEnergyMultiplier { get; set; }
    public Texture2D EmissionTexture { get; set; }
    public float Metallic { get; set; }
    public bool NoDepthTest { get; set; }
    public bool NormalEnabled { get; set; }
    public Texture2D NormalTexture { get; set; }
    /// <summary>
    /// Starts at 0 here; Godot's default is 1.
    /// </summary>
    public float Roughness { get; set; }
    public BaseMaterial3D.ShadingModeEnum ShadingMode { get; set; }
    public BaseMaterial3D.TextureFilterEnum TextureFilter { get; set; }
    public BaseMaterial3D.TransparencyEnum Transparency { get; set; }
    /// <summary>
    /// Starts at zero here; Godot's default is (1, 1, 1).
    /// </summary>
    public Vector3 Uv1Scale { get; set; }
    public bool Uv1Triplanar { get; set; }
    public bool Uv1WorldTriplanar { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }

    public enum BillboardModeEnum : long
    {
        Enabled = 1,
        Particles = 3
    }

    public enum BlendModeEnum : long
    {
        Add = 1
    }

    public enum CullModeEnum : long
    {
        Disabled = 2
    }

    public enum ShadingModeEnum : long
    {
        PerPixel = 1,
        Unshaded = 0
    }

    public enum TextureFilterEnum : long
    {
        LinearWithMipmapsAnisotropic = 5,
        Nearest = 0
    }

    public enum TransparencyEnum : long
    {
        Alpha = 1,
        AlphaScissor = 2,
        Disabled = 0
    }
}
