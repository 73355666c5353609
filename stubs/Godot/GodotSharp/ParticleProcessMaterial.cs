/*
 * Every property starts at its C# default here, unlike Godot's scale 1, spread 45, direction
 * (1,0,0), gravity (0,-9.8,0) and white color.
 */
namespace Godot;

public partial class ParticleProcessMaterial : Material
{
    public float AngleMax { get; set; }
    public float AngleMin { get; set; }
    public Color Color { get; set; }
    public Texture2D ColorRamp { get; set; }
    public float DampingMax { get; set; }
    public float DampingMin { get; set; }
    public Vector3 Direction { get; set; }
    public Vector3 EmissionBoxExtents { get; set; }
    public int EmissionPointCount { get; set; }
    public Texture2D EmissionPointTexture { get; set; }
    public Vector3 EmissionRingAxis { get; set; }
    public float EmissionRingHeight { get; set; }
    public float EmissionRingInnerRadius { get; set; }
    public float EmissionRingRadius { get; set; }
    public ParticleProcessMaterial.EmissionShapeEnum EmissionShape { get; set; }
    public float EmissionSphereRadius { get; set; }
    public Vector3 Gravity { get; set; }
    public float HueVariationMax { get; set; }
    public float HueVariationMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float InitialVelocityMin { get; set; }
    public bool ParticleFlagAlignY { get; set; }
    public float RadialVelocityMax { get; set; }
    public float RadialVelocityMin { get; set; }
    public Texture2D ScaleCurve { get; set; }
    public float ScaleMax { get; set; }
    public float ScaleMin { get; set; }
    public float Spread { get; set; }

    public enum EmissionShapeEnum : long
    {
        Box = 3,
        Points = 4,
        Ring = 6,
        Sphere = 1
    }
}
