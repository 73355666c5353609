namespace Godot;

public partial class ArrayMesh : Mesh
{
    /// <summary>Keeps a copy of the arrays (Mesh.ArrayType order: vertices first) as a new surface.</summary>
    public void AddSurfaceFromArrays(Mesh.PrimitiveType primitive, Godot.Collections.Array arrays, Godot.Collections.Array<Godot.Collections.Array> blendShapes = null, Godot.Collections.Dictionary lods = null, Mesh.ArrayFormat flags = (Mesh.ArrayFormat)0)
    {
        var copy = new Godot.Collections.Array();
        foreach (Variant item in arrays) copy.Add(item);
        Vector3[] vertices = copy.Count > 0 ? copy[0].AsVector3Array() : null;
        Surfaces.Add(new Surface { Primitive = primitive, Arrays = copy, Vertices = vertices, Format = Format(copy) | flags });
    }

    /// <summary>A new surface from arrays the stand-in built itself (SurfaceTool), with the vertices kept as they are.</summary>
    internal void AddSurface(Mesh.PrimitiveType primitive, Godot.Collections.Array arrays, Vector3[] vertices, Vector2[] uvs) =>
        Surfaces.Add(new Surface { Primitive = primitive, Arrays = arrays, Vertices = vertices, Uvs = uvs, Format = Format(arrays) | (uvs.Length > 0 ? (Mesh.ArrayFormat)(1L << 4) : 0) });

    public Mesh.ArrayFormat SurfaceGetFormat(int surfIdx) => Find(surfIdx)?.Format ?? 0;
    public Mesh.PrimitiveType SurfaceGetPrimitiveType(int surfIdx) => Find(surfIdx)?.Primitive ?? 0;

    // One format bit per array present (the engine's ARRAY_FORMAT_VERTEX = 1 << ArrayType, and so on).
    private static Mesh.ArrayFormat Format(Godot.Collections.Array arrays)
    {
        long format = 0;
        for (int i = 0; i < arrays.Count && i < 13; i++)
            if (arrays[i].Obj != null) format |= 1L << i;
        return (Mesh.ArrayFormat)format;
    }
}
