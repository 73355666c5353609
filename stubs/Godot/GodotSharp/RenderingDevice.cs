namespace Godot;

public partial class RenderingDevice : GodotObject
{

    /// <summary>
    /// Only DiscreteGpu here, unlike the engine's full list of device types.
    /// </summary>
    public enum DeviceType : long
    {
        DiscreteGpu = 2
    }
}
