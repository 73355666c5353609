namespace Godot;

/// <summary>No renderer: settings are accepted, counters and timings are 0.</summary>
public static partial class RenderingServer
{
    public static void DirectionalShadowAtlasSetSize(int size, bool is16Bits) { }
    public static void DirectionalSoftShadowFilterSetQuality(RenderingServer.ShadowQuality quality) { }
    public static ulong GetRenderingInfo(RenderingServer.RenderingInfo info) => 0;
    public static string GetVideoAdapterName() => "stand-in";
    /// <summary>
    /// Always the enum's zero value, which Godot names Other, rather than the real adapter kind.
    /// </summary>
    public static RenderingDevice.DeviceType GetVideoAdapterType() => default;
    public static void GlobalShaderParameterSet(StringName name, Variant value) { }
    public static void PositionalSoftShadowFilterSetQuality(RenderingServer.ShadowQuality quality) { }
    public static double ViewportGetMeasuredRenderTimeCpu(Rid viewport) => 0;
    public static double ViewportGetMeasuredRenderTimeGpu(Rid viewport) => 0;
    public static void ViewportSetMeasureRenderTime(Rid viewport, bool enable) { }

    public enum RenderingInfo : long
    {
        TotalDrawCallsInFrame = 2,
        TotalPrimitivesInFrame = 1,
        VideoMemUsed = 5
    }

    public enum ShadowQuality : long
    {
        SoftHigh = 4,
        SoftLow = 2
    }
}
