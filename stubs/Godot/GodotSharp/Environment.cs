namespace Godot;

public partial class Environment : Resource
{
    /// <summary>
    /// Starts at 0 here; Godot's default is 1, as for saturation, ambient energy and exposure.
    /// </summary>
    public float AdjustmentContrast { get; set; }
    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentSaturation { get; set; }
    public Color AmbientLightColor { get; set; }
    public float AmbientLightEnergy { get; set; }
    public Environment.AmbientSource AmbientLightSource { get; set; }
    public Color BackgroundColor { get; set; }
    public Environment.BGMode BackgroundMode { get; set; }
    public bool GlowEnabled { get; set; }
    public float GlowHdrLuminanceCap { get; set; }
    public Environment.ReflectionSource ReflectedLightSource { get; set; }
    public bool SdfgiEnabled { get; set; }
    public Sky Sky { get; set; }
    public bool SsaoEnabled { get; set; }
    public bool SsilEnabled { get; set; }
    public float SsilIntensity { get; set; }
    public float SsilRadius { get; set; }
    public bool SsrEnabled { get; set; }
    public float SsrFadeIn { get; set; }
    public float SsrFadeOut { get; set; }
    /// <summary>
    /// Starts at 0 here; Godot's default is 64.
    /// </summary>
    public int SsrMaxSteps { get; set; }
    public float TonemapExposure { get; set; }
    public Environment.ToneMapper TonemapMode { get; set; }
    public Color VolumetricFogAlbedo { get; set; }
    public float VolumetricFogDensity { get; set; }
    public float VolumetricFogDetailSpread { get; set; }
    public bool VolumetricFogEnabled { get; set; }
    public float VolumetricFogGIInject { get; set; }
    public float VolumetricFogLength { get; set; }

    public enum AmbientSource : long
    {
        Color = 2
    }

    public enum BGMode : long
    {
        ClearColor = 0,
        Color = 1
    }

    public enum ReflectionSource : long
    {
        Disabled = 1,
        Sky = 2
    }

    public enum ToneMapper : long
    {
        Aces = 3,
        Filmic = 2
    }
}
