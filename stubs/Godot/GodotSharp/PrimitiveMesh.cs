namespace Godot;

public partial class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }
}
