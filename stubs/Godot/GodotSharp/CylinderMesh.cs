namespace Godot;

public partial class CylinderMesh : PrimitiveMesh
{
    /// <summary>
    /// All these start zero or false here, unlike Godot.
    /// </summary>
    public float BottomRadius { get; set; }
    public bool CapBottom { get; set; }
    public bool CapTop { get; set; }
    public float Height { get; set; }
    public int RadialSegments { get; set; }
    public int Rings { get; set; }
    public float TopRadius { get; set; }
}
