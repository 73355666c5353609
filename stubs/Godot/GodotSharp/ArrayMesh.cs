namespace Godot;

public partial class ArrayMesh : Mesh
{
    public void AddSurfaceFromArrays(Mesh.PrimitiveType primitive, Godot.Collections.Array arrays, Godot.Collections.Array<Godot.Collections.Array> blendShapes = null, Godot.Collections.Dictionary lods = null, Mesh.ArrayFormat flags = (Mesh.ArrayFormat)0) { }
    public Mesh.ArrayFormat SurfaceGetFormat(int surfIdx) => default;
    public Mesh.PrimitiveType SurfaceGetPrimitiveType(int surfIdx) => default;
}
