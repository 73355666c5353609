namespace Godot;

public partial class GeometryInstance3D : VisualInstance3D
{
    public GeometryInstance3D.ShadowCastingSetting CastShadow { get; set; }
    public Material MaterialOverlay { get; set; }
    public Material MaterialOverride { get; set; }
    public float Transparency { get; set; }
    /// <summary>
    /// Stores nothing here, unlike Godot.
    /// </summary>
    public void SetInstanceShaderParameter(StringName name, Variant value) { }

    public enum ShadowCastingSetting : long
    {
        Off = 0,
        On = 1
    }
}
