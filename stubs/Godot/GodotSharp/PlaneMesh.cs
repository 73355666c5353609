/*
 * Size starts at zero here; Godot's default is (2, 2).
 */
namespace Godot;

public partial class PlaneMesh : PrimitiveMesh
{
    public Vector2 Size { get; set; }
}
