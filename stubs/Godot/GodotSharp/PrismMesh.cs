/*
 * Size starts at zero here; Godot's default is (1, 1, 1).
 */
namespace Godot;

public partial class PrismMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; }
}
