namespace Godot;

public partial class BoxMesh : PrimitiveMesh
{
    /// <summary>
    /// Zero here; Godot's default is (1, 1, 1).
    /// </summary>
    public Vector3 Size { get; set; }
    public int SubdivideDepth { get; set; }
    public int SubdivideHeight { get; set; }
    public int SubdivideWidth { get; set; }
}
