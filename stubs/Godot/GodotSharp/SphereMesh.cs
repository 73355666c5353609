namespace Godot;

public partial class SphereMesh : PrimitiveMesh
{
    /// <summary>
    /// These start at 0 here, where Godot starts at radius 0.5 and height 1.
    /// </summary>
    public float Height { get; set; }
    public bool IsHemisphere { get; set; }
    public float Radius { get; set; }
}
