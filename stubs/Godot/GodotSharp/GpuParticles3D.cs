namespace Godot;

public partial class GpuParticles3D : GeometryInstance3D
{
    public int Amount { get; set; }
    public Mesh DrawPass1 { get; set; }
    public int DrawPasses { get; set; }
    public bool Emitting { get; set; }
    public float Explosiveness { get; set; }
    public double Lifetime { get; set; }
    public bool LocalCoords { get; set; }
    public bool OneShot { get; set; }
    public Material ProcessMaterial { get; set; }
    public Aabb VisibilityAabb { get; set; }
    /// <summary>
    /// Gives null even when DrawPass1 is set, unlike Godot.
    /// </summary>
    public Mesh GetDrawPassMesh(int pass) => default;
}
