using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;

namespace JuegoMmo;

/// <summary>Fachada de juego de los modelos: resuelve rutas por kit, carga, corrige materiales y
/// cachea las partes de cada modelo.</summary>
public static class ModelLibrary
{
    public sealed record Part(Mesh Mesh, Transform3D Local);

    private static readonly Dictionary<string, List<Part>> Cache = new();

    /// <summary>Rutas pedidas a <see cref="Parts"/>.</summary>
    public static readonly HashSet<string> Requested = new();

    private static readonly HashSet<string> Fetching = new();

    /// <summary>Registra a mano las partes de <paramref name="path"/>.</summary>
    public static void Register(string path, List<Part> parts)
    {
        Cache[path] = parts;
    }

    /// <summary>Ruta del modelo <paramref name="model"/> dentro del kit <paramref name="kit"/>.</summary>
    public static string PathFor(string kit, string model) => kit switch
    {
        "tripo" => $"res://assets/props/tripo/{model}.glb",
        "fab" => $"res://assets/fab/fantastic_village/models/{model}.fbx",
        "fab_interior" => $"res://assets/fab/fantastic_interior/models/{model}.fbx",
        "fab_dungeon" => $"res://assets/fab/fantastic_dungeon/models/{model}.fbx",
        "fab_nature" => $"res://assets/fab/fantastic_nature/models/{model}.fbx",
        "fab_halloween" => $"res://assets/fab/fantastic_halloween/models/{model}.fbx",
        "quat" => $"res://assets/quaternius/medieval_village/{model}.gltf",
        "ithappy" => $"res://assets/fab/ithappy_fantasy/Meshes/{model}.fbx",
        "armory" => $"res://assets/fab/armory/Lena Varga/Stylized Fantasy Armory/FBX/{model}.fbx",
        "synty" => $"res://assets/fab/synty_nature/models/{model}.fbx",
        "rivals" => $"res://assets/fab/synty_rivals/models/{model}.fbx",
        "oasis" => $"res://assets/fab/pure_oasis/models/{model}.fbx",
        "suntail" => $"res://assets/fab/suntail/models/{model}.fbx",
        "proc" => $"proc://{model}",
        _ => $"res://assets/medieval/{model}.gltf",
    };

    /// <summary>Prepara el render síncrono: encola la carga en hilo de los que no están en caché.</summary>
    public static void Prefetch(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            // Fetching.Add comes last so only paths that really get a threaded request are
            // recorded. Cached and missing paths are never queued.
            if (Cache.ContainsKey(path) || !ResourceLoader.Exists(path) || !Fetching.Add(path)) continue;
            ResourceLoader.LoadThreadedRequest(path);
        }
    }

    /// <summary>¿Tiene <paramref name="path"/> todo lo que necesita un <see cref="Parts"/> sin
    /// bloquear? True aunque no exista: el síncrono también da su aviso y lista vacía.</summary>
    public static bool Ready(string path)
    {
        if (Cache.ContainsKey(path)) return true;
        // A path never queued but existing would need a blocking load. A missing path counts as
        // ready because Parts answers it at once with a warning and an empty list.
        if (!Fetching.Contains(path)) return !ResourceLoader.Exists(path);
        // Failed also counts as ready, because Parts then falls back to a synchronous load.
        return ResourceLoader.LoadThreadedGetStatus(path) != ResourceLoader.ThreadLoadStatus.InProgress;
    }

    /// <summary>Partes de un modelo: cada mesh con su transform LOCAL al root, centrado en X/Z y con
    /// la base en el suelo según el AABB total de todas las partes.
    /// Cacheado para CreateNode, Height y los MultiMesh.</summary>
    public static List<Part> Parts(string path)
    {
        // Recorded before the cache check, so cache hits and missing models are listed too.
        Requested.Add(path);
        if (Cache.TryGetValue(path, out List<Part> cached)) return cached;
        if (!ResourceLoader.Exists(path))
        {
            GD.PushWarning($"Modelo no encontrado: {path}");
            // The empty list is cached, so the warning is given once per path and Height falls
            // back to 1.
            return Cache[path] = new List<Part>();
        }
        // The path leaves Fetching whatever the status. InProgress still uses LoadThreadedGet,
        // which waits for the result. Failed or invalid requests fall back to a synchronous
        // GD.Load.
        bool queued = Fetching.Remove(path)
            && ResourceLoader.LoadThreadedGetStatus(path) is ResourceLoader.ThreadLoadStatus.InProgress or ResourceLoader.ThreadLoadStatus.Loaded;
        var scenePacked = (queued ? ResourceLoader.LoadThreadedGet(path) : GD.Load<PackedScene>(path)) as PackedScene;
        var node = scenePacked.Instantiate<Node3D>();
        var parts = new List<Part>();
        Collect(node, Transform3D.Identity, parts, isRoot: true);
        // Only the temporary scene tree is freed. The parts keep their Mesh resources.
        node.Free();
        // Fantastic Nature: rocas con el shader estilizado y follaje con sus atlas alfa.
        if (path.Contains("fantastic_nature"))
            foreach (Part tintedPart in parts)
            {
                // TintRocks turns stone surfaces into a ShaderMaterial first. FixFoliage,
                // FindTextures and the filter loop only handle BaseMaterial3D, so they leave those
                // surfaces alone.
                TintRocks(tintedPart.Mesh);
                FixFoliage(tintedPart.Mesh);
            }
        // Rivals: un único material compartido con la textura del kit.
        if (path.Contains("synty_rivals"))
        {
            // One material per call, shared by every surface of every part of this model.
            var rivalsMat = new StandardMaterial3D { AlbedoTexture = GD.Load<Texture2D>($"{path.GetBaseDir()}/FantasyRivals_Texture_01_A.png"), Roughness = 0.9f };
            foreach (Part p in parts)
                for (int s = 0; s < p.Mesh.GetSurfaceCount(); s++) p.Mesh.SurfaceSetMaterial(s, rivalsMat);
        }
        // Pure Oasis: material por nombre, modelo o familia con su textura _a.
        if (path.Contains("pure_oasis"))
            foreach (Part p in parts) FixOasis(p.Mesh, path.GetBaseDir(), path.GetFile().GetBaseName());
        if (path.Contains("fab/suntail")) // Paquete Suntail: tabla de materiales.
            foreach (Part p in parts) FixSuntail(p.Mesh);
        if (path.Contains("synty_nature")) // Nature: texturas por slot desde la MaterialList.
            foreach (Part p in parts) FixSynty(p.Mesh, path.GetBaseDir(), path.GetFile().GetBaseName());
        // This runs after the kit fixes, so it only reaches surfaces that still have no albedo
        // texture.
        foreach (Part part in parts) FindTextures(part.Mesh, path.GetBaseDir());
        // This runs after every material swap, so kit materials get the filter too. Shader
        // materials are not BaseMaterial3D and keep theirs.
        foreach (Part part in parts)
            for (int s = 0; s < part.Mesh.GetSurfaceCount(); s++)
                if (part.Mesh.SurfaceGetMaterial(s) is BaseMaterial3D m) m.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic;
        Aabb? total = null;
        foreach (Part part in parts)
        {
            var bounds = part.Local * part.Mesh.GetAabb();
            total = total?.Merge(bounds) ?? bounds;
        }
        // With no parts there is no AABB and nothing to shift.
        if (total is Aabb   b)
        {
            // The shift centres X/Z and puts the base on the ground. AABB position (-1, 0.2, 3)
            // with size (2, 4, 2) gives shift (0, -0.2, -4).
            var shift = new Vector3(-(b.Position.X + b.Size.X / 2), -b.Position.Y, -(b.Position.Z + b.Size.Z / 2));
            for (int i = 0; i < parts.Count; i++)
                parts[i] = parts[i] with { Local = parts[i].Local.Translated(shift) };
        }
        Cache[path] = parts;
        return parts;
    }

    private static void Collect(Node node, Transform3D parent, List<Part> parts, bool isRoot)
    {
        var world = parent;
        // Se acumula la cadena de transforms bajo el root al aplanar a solo meshes.
        if (node is Node3D n3d && !isRoot) world = parent * n3d.Transform;
        if (node is MeshInstance3D mi && mi.Mesh != null && mi.Visible
            && !IsCollisionMesh(mi.Name) && !IsLowDetail(mi.Name))
            parts.Add(new Part(mi.Mesh, world));
        // The recursion runs whatever the filter decided, so children of a skipped or hidden mesh
        // are still collected.
        foreach (var child in node.GetChildren()) Collect(child, world, parts, false);
    }

    /// <summary>Materiales <c>M_*</c> sin <c>AlbedoTexture</c>: busca <c>T_*_BC.png</c> o <c>T_*.png</c>
    /// en el directorio del modelo, y <c>T_*_N.png</c> como normal-map si existe.</summary>
    private static void FindTextures(Mesh mesh, string dir)
    {
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
            if (mesh.SurfaceGetMaterial(i) is BaseMaterial3D m && m.AlbedoTexture == null && m.ResourceName.StartsWith("M_"))
            {
                // Substring(2) drops the "M_": M_Wall looks for T_Wall_BC.png, then T_Wall.png.
                var s = $"{dir}/T_{m.ResourceName.Substring(2)}";
                var bc = ResourceLoader.Exists($"{s}_BC.png") ? $"{s}_BC.png" : ResourceLoader.Exists($"{s}.png") ? $"{s}.png" : null;
                if (bc == null) continue;
                var tex = GD.Load<Texture2D>(bc);
                m.AlbedoTexture = tex;
                m.AlbedoColor = Colors.White; // el fbx trae color multiplicativo (ej. pared gris sobre textura blanca)
                var img = tex.GetImage();
                if (img != null && img.DetectAlpha() != Image.AlphaMode.None) // hojas/pétalos
                {
                    m.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
                    m.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
                }
                if (ResourceLoader.Exists($"{s}_N.png")) // el fbx no trae normal-map aunque la textura exista en disco
                {
                    m.NormalEnabled = true;
                    m.NormalTexture = GD.Load<Texture2D>($"{s}_N.png");
                }
            }
    }

    /// <summary>Textura Synty para un material; por defecto la paleta PolygonNature_01.</summary>
    private static string SyntyTexture(string material)
    {
        // The order matters: Leaves_Pine_Snow must be tested before Leaves_Pine, and
        // MountainSkybox_Snow before MountainSkybox, or the shorter Contains match wins.
        if (material.Contains("Leaves_Pine_Snow")) return "Leaves_Pine_Snow_Texture";
        if (material.Contains("Leaves_Pine")) return "Leaves_Pine_Texture";
        if (material.Contains("Leaves_Willow")) return "Leaves_Willow_Texture";
        if (material.Contains("Leaves_Base")) return "Leaves_Generic_Texture";
        if (material.Contains("Leaves_Fern") || material.Contains("Fern")) return "Fern_Texture";
        if (material.Contains("FlowerBush")) return "FlowerBush_Texture";
        if (material.Contains("FlowerPatch")) return "FlowerPatch_02";
        if (material.Contains("Undergrowth") || material.Contains("Vines")) return "Undergrowth_Texture";
        if (material.Contains("Birch_Trunk")) return "Birch_Trunk_Texture";
        if (material.Contains("Tree_Dead_Branch") || material.Contains("Tree_Dead_Trunk") || material.EndsWith("Tree_Dead")) return "Tree_Dead_Branch";
        if (material.Contains("Swamp_Growth")) return "Moss";
        if (material.Contains("MountainSkybox_Snow")) return "Skybox_Diff";
        if (material.Contains("MountainSkybox")) return "Skybox_No_Snow_Diff";
        // Suffix checks come last, after every named material. Anything else, including "", gets
        // palette 01.
        if (material.EndsWith("_02")) return "PolygonNature_02";
        if (material.EndsWith("_03")) return "PolygonNature_03";
        if (material.EndsWith("_04")) return "PolygonNature_04";
        return "PolygonNature_01";
    }

    private static Dictionary<string, List<string>>? _syntySlots;

    /// <summary>mesh -> materiales POR SLOT desde la MaterialList (mismo orden que los slots del .fbx).</summary>
    private static Dictionary<string, List<string>> SyntySlots(string dir)
    {
        // Built once. Later calls reuse this table whatever dir they pass.
        if (_syntySlots != null) return _syntySlots;
        _syntySlots = new();
        // If the file cannot be opened, f is null and the table stays empty. Every surface then
        // falls back to its material name.
        using var f = FileAccess.Open($"{dir}/../MaterialList_PolygonNature.txt", FileAccess.ModeFlags.Read);
        List<string>? current = null;
        while (f != null && !f.EofReached())
        {
            string l = f.GetLine().Trim();
            // Skips the 11 characters of "Mesh Name: ". A slot keeps only the first word after
            // "Slot: ".
            if (l.StartsWith("Mesh Name: ")) _syntySlots[l[11..]] = current = new();
            else if (l.StartsWith("Slot: ") && current != null) current.Add(l[6..].Split(' ')[0]);
        }
        return _syntySlots;
    }

    private static readonly Dictionary<string, StandardMaterial3D> SyntyMaterials = new();

    private static void FixSynty(Mesh mesh, string dir, string model)
    {
        SyntySlots(dir).TryGetValue(model, out var slots);
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            // Surface i takes slot i. Past the end of the list, or for an unlisted mesh, it uses
            // the surface's own material name, or "" if there is none.
            string material = slots != null && i < slots.Count ? slots[i] : mesh.SurfaceGetMaterial(i)?.ResourceName ?? "";
            string tex = SyntyTexture(material == "Leave" ? "Leaves_Base" : material); // "Leave" equivale a Leaves_Base
            // One material per texture, shared by every Synty mesh, so changing it changes them
            // all.
            if (!SyntyMaterials.TryGetValue(tex, out StandardMaterial3D m))
            {
                var image = GD.Load<Texture2D>($"{dir}/{tex}.png");
                m = SyntyMaterials[tex] = new StandardMaterial3D { AlbedoTexture = image, Roughness = 0.9f, ResourceName = $"Synty_{tex}" };
                var img = image?.GetImage();
                if (img != null && img.DetectAlpha() != Image.AlphaMode.None)
                {
                    m.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
                    m.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
                }
            }
            mesh.SurfaceSetMaterial(i, m);
        }
    }

    private static Dictionary<string, JsonElement>? _suntailTable;
    private static readonly Dictionary<string, StandardMaterial3D> SuntailMaterials = new();

    /// <summary>Paquete Suntail: el .fbx no trae AlbedoTexture; la tabla materiales.json da textura,
    /// relieve, tinte y recorte por nombre de material.</summary>
    private static void FixSuntail(Mesh mesh)
    {
        // Read once. A null result becomes an empty table, so every surface keeps its imported
        // material.
        _suntailTable ??= JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
            FileAccess.GetFileAsString("res://assets/fab/suntail/materiales.json")) ?? new Dictionary<string, JsonElement>();
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            string name = mesh.SurfaceGetMaterial(i)?.ResourceName ?? "";
            // Names missing from the table, or entries without "color", are left untouched.
            if (!_suntailTable.TryGetValue(name, out var spec) || !spec.TryGetProperty("color", out var color)) continue;
            if (!SuntailMaterials.TryGetValue(name, out StandardMaterial3D m))
            {
                m = SuntailMaterials[name] = new StandardMaterial3D { AlbedoTexture = GD.Load<Texture2D>($"res://assets/fab/suntail/textures/{color.GetString()}"), Roughness = 0.85f, ResourceName = $"Suntail_{name}" };
                if (spec.TryGetProperty("relieve", out var relieve))
                {
                    m.NormalEnabled = true;
                    m.NormalTexture = GD.Load<Texture2D>($"res://assets/fab/suntail/textures/{relieve.GetString()}");
                }
                if (spec.TryGetProperty("tinte", out var tint))
                    m.AlbedoColor = new Color(tint[0].GetSingle(), tint[1].GetSingle(), tint[2].GetSingle());
                // Only the presence of "recorte" matters, not its value.
                if (spec.TryGetProperty("recorte", out _))
                {
                    m.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
                    m.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
                }
            }
            mesh.SurfaceSetMaterial(i, m);
        }
    }

    private static readonly Dictionary<string, StandardMaterial3D> OasisMaterials = new();

    /// <summary>Tinte de las hojas Pure Oasis por textura.</summary>
    private static readonly Dictionary<string, Color> OasisLeafTint = new()
    {
        ["PalmLeaves"] = new Color(0.52f, 0.71f, 0.17f),
        ["OlivetreeLeaves"] = new Color(0.47f, 0.59f, 0.24f),
        ["OlivebushLeaves"] = new Color(0.67f, 0.74f, 0.35f),
    };

    private static void FixOasis(Mesh mesh, string dir, string model)
    {
        // Familia: el modelo sin su sufijo numérico (PalmTree_01 -> PalmTree).
        string family = Regex.Replace(model, @"_?\d+$", "");
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            string name = mesh.SurfaceGetMaterial(i)?.ResourceName ?? "";
            // The first candidate with a _a.png texture wins: material name, model, family, then
            // DesertRock. Empty names are skipped. If none exists, the surface keeps its material.
            string? pick = new[] { name, model, family, "DesertRock" }
                .FirstOrDefault(c => c != "" && ResourceLoader.Exists($"{dir}/{c}_a.png"));
            if (pick == null) continue;
            if (!OasisMaterials.TryGetValue(pick, out StandardMaterial3D m))
            {
                var img = GD.Load<Texture2D>($"{dir}/{pick}_a.png");
                m = OasisMaterials[pick] = new StandardMaterial3D { AlbedoTexture = img, Roughness = 0.9f, ResourceName = $"Oasis_{pick}" };
                // The tint is looked up by the chosen texture name, not by the material name.
                if (OasisLeafTint.TryGetValue(pick, out Color tint))
                    m.AlbedoColor = tint;
                if (ResourceLoader.Exists($"{dir}/{pick}_n.png"))
                {
                    m.NormalEnabled = true;
                    m.NormalTexture = GD.Load<Texture2D>($"{dir}/{pick}_n.png");
                }
                var image = img?.GetImage();
                if (image != null && image.DetectAlpha() != Image.AlphaMode.None) // hojas de palmera/arbusto
                {
                    m.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
                    m.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
                }
            }
            mesh.SurfaceSetMaterial(i, m);
        }
    }

    /// <summary>Follaje de Fantastic Nature sin AlbedoTexture (hierba, arbusto, plantas): pasa al shader
    /// de follaje con el atlas alfa que le corresponde.</summary>
    private static readonly Dictionary<string, ShaderMaterial> FoliageMaterials = new();

    private static void FixFoliage(Mesh mesh)
    {
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            // Surfaces that already have a texture, or were already turned into shaders, are
            // skipped.
            if (mesh.SurfaceGetMaterial(i) is not BaseMaterial3D m || m.AlbedoTexture != null) continue;
            string name = m.ResourceName.ToLowerInvariant();
            // Checked in order, so a name holding both "grass" and "bush" gets the grass atlas.
            string? atlas = name.Contains("grass") ? "T_grass_atlas_01_BC.png"
                : name.Contains("bush") ? "T_bush_BC.png"
                : name.Contains("plant") || name.Contains("leaf") || name.Contains("leaves") ? "T_plants_01_BC.png"
                : null;
            const string dir = "res://assets/fab/fantastic_nature/models/";
            if (atlas == null || !ResourceLoader.Exists(dir + atlas)) continue;
            if (!FoliageMaterials.TryGetValue(atlas, out ShaderMaterial foliage))
            {
                foliage = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/foliage.gdshader") };
                foliage.SetShaderParameter("albedo_tex", GD.Load<Texture2D>(dir + atlas));
                FoliageMaterials[atlas] = foliage;
            }
            mesh.SurfaceSetMaterial(i, foliage);
        }
    }

    /// <summary>Rocks/boulders (anything whose material is named "...stone...") get the stylized rock overlay.</summary>
    private static readonly Dictionary<string, ShaderMaterial> RockMaterials = new();

    private static void TintRocks(Mesh mesh)
    {
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            if (mesh.SurfaceGetMaterial(i) is not BaseMaterial3D m) continue;
            if (m.ResourceName.Contains("stone", System.StringComparison.OrdinalIgnoreCase))
            {
                // All stone surfaces share one rock material under the single key "stone".
                if (!RockMaterials.TryGetValue("stone", out ShaderMaterial rock))
                {
                    rock = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/stylized_rock.gdshader") };
                    rock.SetShaderParameter("albedo_tex", GD.Load<Texture2D>("res://assets/fab/fantastic_nature/models/T_ENV_stone_02_BC.png"));
                    rock.SetShaderParameter("normal_tex", GD.Load<Texture2D>("res://assets/fab/fantastic_nature/models/T_ENV_stone_N.png"));
                    RockMaterials["stone"] = rock;
                }
                mesh.SurfaceSetMaterial(i, rock);
            }
        }
    }

    /// <summary>Niveles de detalle bajos: nombres acabados en _LOD1.._LOD9.</summary>
    private static bool IsLowDetail(string name) => Regex.IsMatch(name, "_LOD[1-9]$");

    private static bool IsCollisionMesh(string name)
        => name.StartsWith("UCX_") || name.StartsWith("UBX_") || name.StartsWith("USP_") || name.StartsWith("UCP_");

    /// <summary>Placement transform shared by CreateNode and the MultiMesh instancer.</summary>
    public static Transform3D Placement(Vector3 tileCenter, float scale, float rotDeg)
        => new(Basis.FromEuler(new Vector3(0, Mathf.DegToRad(rotDeg), 0), EulerOrder.Yxz).Scaled(Vector3.One * scale), tileCenter);

    /// <summary>Monta el prop normalizado en <paramref name="tileCenter" />, escalado y girado en Y.</summary>
    public static Node3D CreateNode(string path, Vector3 tileCenter, float scale = 1f, float rotDeg = 0f)
    {
        var node = new Node3D { Transform = Placement(tileCenter, scale, rotDeg) };
        foreach (var part in Parts(path))
            node.AddChild(new MeshInstance3D { Mesh = part.Mesh, Transform = part.Local }, false, Node.InternalMode.Disabled);
        return node;
    }

    /// <summary>Altura normalizada desde la base; 1 si el modelo no tiene partes.</summary>
    public static float Height(string path)
    {
        Aabb? total = null;
        foreach (var part in Parts(path))
        {
            var b = part.Local * part.Mesh.GetAabb();
            total = total?.Merge(b) ?? b;
        }
        // Parts has already moved the base to y = 0, so End.Y is the full height. This call loads
        // and caches the model if needed.
        return total?.End.Y ?? 1f;
    }
}
