namespace Godot;

public partial class DirectionalLight3D : Light3D
{
    /// <summary>
    /// Starts at 0 here; Godot's default is 100.
    /// </summary>
    public float DirectionalShadowMaxDistance { get; set; }
    public DirectionalLight3D.ShadowMode DirectionalShadowMode { get; set; }
    public float DirectionalShadowSplit1 { get; set; }

    public enum ShadowMode : long
    {
        Orthogonal = 0,
        Parallel2Splits = 1,
        Parallel4Splits = 2
    }
}
