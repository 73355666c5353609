using System.Collections.Generic;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo;

/// <summary>
/// Pinta la ropa según el Look: un shader por superficie, con las texturas
/// de la propia malla y un color por zona (cabeza / primario / secundario / detalle). Funciona
/// igual en el personaje de los jugadores y en los NPCs.
/// </summary>
public static class OutfitPainter
{
    private static Shader _shader;
    /// <summary>
    /// Painted copies are cached per source mesh and shared by every model that uses it. Entries
    /// are never removed.
    /// </summary>
    private static readonly Dictionary<Mesh, ArrayMesh> Painted = new();

    /// <summary>
    /// Copia la malla con un degradado vertical en COLOR0, de arriba abajo: cabeza, primario, secundario y detalle
    /// (la mitad de abajo del cuerpo); el alfa marca los pies. Los materiales se conservan tal cual
    /// y el shader interpreta el color como pesos.
    /// </summary>
    private static ArrayMesh PaintedMesh(Mesh source)
    {
        if (Painted.TryGetValue(source, out var cached)) return cached;
        // Non-ArrayMesh sources return null, and Apply leaves them unpainted.
        if (source is not ArrayMesh mesh) return null;

        float minY = float.MaxValue, maxY = float.MinValue;
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
            foreach (var v in (Vector3[])mesh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Vertex])
            {
                minY = Mathf.Min(minY, v.Y);
                maxY = Mathf.Max(maxY, v.Y);
            }
        // Floor on the height avoids dividing by zero on a flat mesh.
        float height = Mathf.Max(0.001f, maxY - minY);

        var skinned = new ArrayMesh();
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            var arrays = mesh.SurfaceGetArrays(s);
            var vertices = (Vector3[])arrays[(int)Mesh.ArrayType.Vertex];
            var colors = new Color[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                // Example weights: t 0.9 gives (1,0,0,0), head. t 0.7 gives (0,1,0,0), primary. t
                // 0.3 gives (0,0,1,0), detail. t 0.05 gives (0,0,0,1), feet.
                float t = (vertices[i].Y - minY) / height;
                float toHead = Mathf.SmoothStep(0.80f, 0.85f, t); // 1 en la parte de arriba (la cabeza)
                float mask = 1f - Mathf.SmoothStep(0.10f, 0.15f, t); // 1 en la parte de abajo (los pies)
                float body = Mathf.Max(0f, 1f - toHead - mask);
                float toDetail = body * (1f - Mathf.SmoothStep(0.46f, 0.52f, t)); // el cuerpo por debajo de la cintura
                colors[i] = new Color(toHead, body - toDetail, toDetail, mask);
            }
            arrays[(int)Mesh.ArrayType.Color] = colors;
            // Only the 8-bone-weights flag is carried over, so bone arrays keep their layout.
            var flags = ((long)mesh.SurfaceGetFormat(s) & (long)Mesh.ArrayFormat.FlagUse8BoneWeights) != 0
                ? Mesh.ArrayFormat.FlagUse8BoneWeights : 0;
            skinned.AddSurfaceFromArrays(mesh.SurfaceGetPrimitiveType(s), arrays, flags: flags);
            skinned.SurfaceSetMaterial(s, mesh.SurfaceGetMaterial(s));
        }
        Painted[source] = skinned;
        return skinned;
    }

    public static void Apply(Node3D model, int look)
    {
        int[] parts = Elderfalls.Shared.Look.Unpack(look);
        Color C(int part) { var (r, g, b) = Elderfalls.Shared.Look.Palette[parts[part]]; return new Color(r, g, b); }
        _shader ??= GD.Load<Shader>("res://shaders/outfit.gdshader");
        foreach (var mi in model.FindChildren("*", "MeshInstance3D", true, false))
        {
            var mesh = (MeshInstance3D)mi;
            if (mesh.Mesh == null) continue;
            if (mesh.GetParent() is BoneAttachment3D || mesh.FindParent("Equipo_*") != null) continue; // sus colores son propios, no del Look
            // The original mesh is stored once, so a later look is painted from the source and not
            // from an already painted copy.
            if (!mesh.HasMeta("outfit_source")) mesh.SetMeta("outfit_source", mesh.Mesh);
            var source = (Mesh)mesh.GetMeta("outfit_source");
            if (PaintedMesh(source) is not { } skinned) continue;
            mesh.Mesh = skinned;
            for (int s = 0; s < skinned.GetSurfaceCount(); s++)
            {
                var mat = mesh.GetSurfaceOverrideMaterial(s) as ShaderMaterial;
                // An existing outfit material is reused; only the colours change on repaint.
                if (mat == null || mat.Shader != _shader)
                {
                    mat = new ShaderMaterial { Shader = _shader };
                    if (source.SurfaceGetMaterial(s) is BaseMaterial3D src)
                    {
                        mat.SetShaderParameter("albedo_tex", src.AlbedoTexture);
                        mat.SetShaderParameter("base_color", src.AlbedoColor);
                    }
                    mesh.SetSurfaceOverrideMaterial(s, mat);
                }
                mat.SetShaderParameter("c_head", C(0));
                mat.SetShaderParameter("c_primary", C(1));
                mat.SetShaderParameter("c_secondary", C(2));
                mat.SetShaderParameter("c_detail", C(3));
            }
        }
    }
}
