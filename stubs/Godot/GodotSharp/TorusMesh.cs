namespace Godot;

public partial class TorusMesh : PrimitiveMesh
{
    /// <summary>
    /// These start at 0 here, where Godot starts the radii at 0.5 and 1.
    /// </summary>
    public float InnerRadius { get; set; }
    public float OuterRadius { get; set; }
    public int RingSegments { get; set; }
    public int Rings { get; set; }
}
