namespace Godot;

public partial class Mesh : Resource
{
    public Aabb GetAabb() => default;
    public int GetSurfaceCount() => default;
    public Godot.Collections.Array SurfaceGetArrays(int surfIdx) => default;
    public Material SurfaceGetMaterial(int surfIdx) => default;
    public void SurfaceSetMaterial(int surfIdx, Material material) { }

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
