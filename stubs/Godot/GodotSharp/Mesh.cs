/*
 * Surfaces are kept as they were given and answered from directly, and an out-of-range surface
 * index gives null or is ignored here without the error that Godot prints.
 */
using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>Surfaces as they were put in: their arrays (Mesh.ArrayType order), primitive, format and material.</summary>
public partial class Mesh : Resource
{
    internal sealed class Surface
    {
        internal PrimitiveType Primitive;
        internal ArrayFormat Format;
        internal Godot.Collections.Array Arrays;
        internal Vector3[] Vertices;
        internal Vector2[] Uvs;
        internal Material Material;
    }

    private protected List<Surface> Surfaces = new();

    /// <summary>The box around every surface's vertices.</summary>
    public Aabb GetAabb()
    {
        var all = Surfaces.SelectMany(s => s.Vertices ?? []).ToList();
        if (all.Count == 0) return default;
        var min = new Vector3(all.Min(v => v.X), all.Min(v => v.Y), all.Min(v => v.Z));
        var max = new Vector3(all.Max(v => v.X), all.Max(v => v.Y), all.Max(v => v.Z));
        return new Aabb(min, max - min);
    }

    public int GetSurfaceCount() => Surfaces.Count;

    /// <summary>A copy of the surface's arrays (null for an index out of range).</summary>
    public Godot.Collections.Array SurfaceGetArrays(int surfIdx)
    {
        if (Find(surfIdx) is not { } surface) return null;
        var copy = new Godot.Collections.Array();
        foreach (Variant item in surface.Arrays) copy.Add(item);
        return copy;
    }

    public Material SurfaceGetMaterial(int surfIdx) => Find(surfIdx)?.Material;
    public void SurfaceSetMaterial(int surfIdx, Material material) { if (Find(surfIdx) is { } surface) surface.Material = material; }

    private protected Surface Find(int index) => index >= 0 && index < Surfaces.Count ? Surfaces[index] : null;

    internal override void AfterDuplicate() => Surfaces = Surfaces.Select(s => new Surface
    {
        Primitive = s.Primitive, Format = s.Format, Arrays = s.Arrays, Vertices = s.Vertices, Uvs = s.Uvs, Material = s.Material,
    }).ToList();

    [System.Flags]
    public enum ArrayFormat : long
    {
        FlagUse8BoneWeights = 134217728
    }

    public enum ArrayType : long
    {
        Color = 3,
        Index = 12,
        Vertex = 0
    }

    public enum PrimitiveType : long
    {
        Triangles = 3
    }
}
