namespace Godot;

public partial class SurfaceTool : RefCounted
{
    public void AddVertex(Vector3 vertex) { }
    public void Begin(Mesh.PrimitiveType primitive) { }
    public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0) => default;
    public void GenerateNormals(bool flip = false) { }
    public void GenerateTangents() { }
    public void SetUV(Vector2 uV) { }
}
