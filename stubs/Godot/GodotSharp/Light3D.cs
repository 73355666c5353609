/*
 * Every property starts at zero or false here; Godot starts with white light, energy 1 and
 * specular 0.5.
 */
namespace Godot;

public partial class Light3D : VisualInstance3D
{
    public float DistanceFadeBegin { get; set; }
    public bool DistanceFadeEnabled { get; set; }
    public float DistanceFadeLength { get; set; }
    public float DistanceFadeShadow { get; set; }
    public Color LightColor { get; set; }
    public float LightEnergy { get; set; }
    public float LightSpecular { get; set; }
    public float LightVolumetricFogEnergy { get; set; }
    public bool ShadowEnabled { get; set; }
}
