namespace Godot;

public partial class CpuParticles3D : GeometryInstance3D
{
    public Mesh Mesh { get; set; }
}
