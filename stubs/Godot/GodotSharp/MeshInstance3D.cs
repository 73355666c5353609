/*
 * Override materials are not kept here: the getter always gives null and the setter does nothing,
 * unlike Godot, which stores one per surface.
 */
namespace Godot;

public partial class MeshInstance3D : GeometryInstance3D
{
    public Mesh Mesh { get; set; }
    public Material GetSurfaceOverrideMaterial(int surface) => default;
    public void SetSurfaceOverrideMaterial(int surface, Material material) { }
}
