using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>Collects vertices (with the UV set before each) and commits them as an ArrayMesh surface.</summary>
public partial class SurfaceTool : RefCounted
{
    private Mesh.PrimitiveType _primitive = Mesh.PrimitiveType.Triangles;
    private readonly List<Vector3> _vertices = new();
    private readonly List<Vector2> _uvs = new();
    private List<Vector3> _normals;
    private Vector2 _uv;
    private bool _hasUv;

    public void AddVertex(Vector3 vertex) { _vertices.Add(vertex); _uvs.Add(_uv); }

    public void Begin(Mesh.PrimitiveType primitive)
    {
        _primitive = primitive;
        _vertices.Clear(); _uvs.Clear(); _normals = null; _uv = default; _hasUv = false;
    }

    /// <summary>Adds a surface to <paramref name="existing"/> (or a new mesh) and returns it. The UVs are kept with
    /// the surface but not in its arrays (the stand-in's Variant has no Vector2[] form).</summary>
    public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0)
    {
        var mesh = existing ?? new ArrayMesh();
        var arrays = new Godot.Collections.Array();
        for (int i = 0; i < 13; i++) arrays.Add(default);
        Vector3[] vertices = _vertices.ToArray();
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        if (_normals != null) arrays[1] = _normals.ToArray(); // ARRAY_NORMAL
        mesh.AddSurface(_primitive, arrays, vertices, _hasUv ? _uvs.ToArray() : []);
        return mesh;
    }

    /// <summary>Smooth normals: each triangle's normal (clockwise front faces, as the engine winds them) summed
    /// on the vertices at the same position, then normalised.</summary>
    public void GenerateNormals(bool flip = false)
    {
        if (_primitive != Mesh.PrimitiveType.Triangles) return;
        var sums = new Dictionary<(float, float, float), Vector3>();
        for (int i = 0; i + 2 < _vertices.Count; i += 3)
        {
            Vector3 a = _vertices[i], b = _vertices[i + 1], c = _vertices[i + 2];
            Vector3 normal = (a - c).Cross(a - b).Normalized();
            if (flip) normal = -normal;
            foreach (Vector3 v in new[] { a, b, c })
                sums[(v.X, v.Y, v.Z)] = sums.TryGetValue((v.X, v.Y, v.Z), out Vector3 sum) ? sum + normal : normal;
        }
        _normals = _vertices.Select(v => sums.TryGetValue((v.X, v.Y, v.Z), out Vector3 sum) ? sum.Normalized() : Vector3.Up).ToList();
    }

    /// <summary>Plain: tangents are not computed (nothing reads them back).</summary>
    public void GenerateTangents() { }

    public void SetUV(Vector2 uV) { _uv = uV; _hasUv = true; }
}
