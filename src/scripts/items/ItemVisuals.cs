/*
 * Turns an item definition into a Node3D for display. Build resolves the item's model string to a
 * resource path and records it with ModelLibrary. When that resource exists, it instances the
 * scene, then Normalize fixes its size and upright pose, PlaceGrip moves a weapon so the hand
 * point sits at the parent's origin, and Tint and Soften adjust materials. When no model loads,
 * Procedural assembles boxes, spheres, cylinders and tori, whose materials come from a static
 * cache keyed by colour, metal and emissive flags.
 */
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo.Items;

/// <summary>Builds an item's 3D shape: its imported model when one exists, otherwise a
/// hand-made low-poly silhouette. Procedural materials are cached by colour and finish.</summary>
public static class ItemVisuals
{
    public static Node3D Build(Elderfalls.Shared.ItemDef def)
    {
        string path;
        // A "pp:" prefix maps straight to an FBX file, e.g. "pp:blade" becomes
        // ".../pp_weapons/blade.fbx"; only that prefix skips ModelLibrary.
        if (def.Model.StartsWith("pp:"))
            path = "res://assets/fab/pp_weapons/" + def.Model[3..] + ".fbx";
        else
        {
            var colon = def.Model.IndexOf(':');
            path = colon > 0
                ? ModelLibrary.PathFor(def.Model[..colon], def.Model[(colon + 1)..])
                : "res://assets/items/" + def.Model + ".glb";
        }
        // The path is recorded before its existence is checked, so paths that fail to load are
        // recorded too; an empty Model records nothing and goes straight to Procedural.
        if (def.Model.Length > 0) ModelLibrary.Requested.Add(path);
        if (def.Model.Length > 0 && ResourceLoader.Exists(path))
        {
            var node = new Node3D { Name = def.Id };
            var model = GD.Load<PackedScene>(path).Instantiate<Node3D>();
            node.AddChild(model);
            // Weapons are stood upright and scaled to 1.0 tall, everything else to 0.6 with no
            // rotation; PlaceGrip must come after this because it starts from the transform
            // Normalize leaves.
            Normalize(model, def.Slot == Slot.Weapon ? 1.0f : 0.6f, def.Slot == Slot.Weapon);
            if (def.Slot == Slot.Weapon) PlaceGrip(model, def.Kind == "sword");
            if (def.Model.StartsWith("armory:") &&
                def.Slot is Slot.Head or Slot.Shield) Tint(model, new Color(def.Color));
            Soften(model);
            return node;
        }
        return Procedural(def);
    }

    // A few of the packs' materials arrive too shiny; roughness gets a floor and textures
    // get mipmapped anisotropic filtering.
    private static void Soften(Node model)
    {
        // Edits the materials stored on the mesh resources themselves, not per-instance overrides.
        foreach (var m in model.FindChildren("*", "MeshInstance3D", true).Cast<MeshInstance3D>())
            for (int s = 0; s < (m.Mesh?.GetSurfaceCount() ?? 0); s++)
                if (m.Mesh.SurfaceGetMaterial(s) is BaseMaterial3D b)
                {
                    // Only raises roughness: 0.2 becomes 0.5, while 0.8 is left alone.
                    b.Roughness = Mathf.Max(b.Roughness, 0.5f);
                    b.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic;
                }
    }

    // Procedural materials, shared by every item with the same colour and finish.
    private static readonly Dictionary<(Color, bool, bool), StandardMaterial3D> Materials = new();

    // Imported models keep their authors' colours; tinting multiplies a duplicated material
    // per surface, so no extra file per colour is needed.
    private static void Tint(Node model, Color color)
    {
        // Brightened slightly, since the packs' own albedo darkens whatever multiplies it.
        var tone = color * 1.1f;
        foreach (var m in model.FindChildren("*", "MeshInstance3D", true).Cast<MeshInstance3D>())
            for (int s = 0; s < (m.Mesh?.GetSurfaceCount() ?? 0); s++)
                if (m.Mesh.SurfaceGetMaterial(s) is StandardMaterial3D src)
                {
                    // The source material is duplicated so that only this instance's surface
                    // changes; the copy is set as a surface override, and the mesh's own material
                    // stays untinted.
                    var dup = (StandardMaterial3D)src.Duplicate();
                    // Multiplies per channel, e.g. a 0.5 grey tint becomes 0.55 and
                    // halves-and-a-bit an albedo of 0.8 to 0.44.
                    dup.AlbedoColor = src.AlbedoColor * tone;
                    m.SetSurfaceOverrideMaterial(s, dup);
                }
    }

    /// <summary>Normalizes a model by its geometry, never its node transform: nested scenes
    /// stack transform upon transform, so only the combined bounds tell the real size.</summary>
    private static void Normalize(Node3D model, float length, bool weapon)
    {
        // Measured with the identity transform, so the box reflects the model's geometry alone,
        // before any rotation is chosen.
        var box = Bounds(model, Transform3D.Identity);
        // a weapon shipped lying down — its long axis stands in for the hand
        if (weapon && box.Size.X >= box.Size.Y && box.Size.X >= box.Size.Z)
            model.Rotation = new Vector3(0f, 0f, Mathf.Pi / 2f);
        else if (weapon && box.Size.Z >= box.Size.Y)
            model.Rotation = new Vector3(-Mathf.Pi / 2f, 0f, 0f);
        // Remeasured through the new rotation, so the height used for scaling is the axis that now
        // points up.
        box = Bounds(model, model.Transform);
        // For example, a model 2.5 tall scaled to length 1.0 gets 0.4; the 0.001 floor keeps a
        // flat model from dividing by zero.
        float scale = length / Mathf.Max(box.Size.Y, 0.001f);
        model.Scale = Vector3.One * scale;
        box = Bounds(model, model.Transform);
        // Moves the model by minus its bounds' centre, then up by 0.38 of its height, which is
        // 0.38 for a 1.0-long weapon.
        model.Position = -box.GetCenter() + Vector3.Up * box.Size.Y * 0.38f;
    }

    /// <summary>Moves the model so the hand holds its grip. The model's height is cut into
    /// bands and the widest band is found: a sword's crossguard, or the head of an axe or club.
    /// A sword is held between its guard and the near end; other weapons are held at the end
    /// away from their head. The model is flipped when the grip lies at its top.</summary>
    private static void PlaceGrip(Node3D model, bool sword)
    {
        // Vertices are gathered in the parent's space, including the model's own transform, so
        // bands match the pose Normalize set.
        var verts = new List<Vector3>();
        void Visit(Node n, Transform3D t)
        {
            if (n is MeshInstance3D mi && mi.Mesh != null)
                for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                    foreach (var v in mi.Mesh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Vertex].AsVector3Array())
                        verts.Add(t * v);
            foreach (var child in n.GetChildren()) if (child is Node3D c) Visit(c, t * c.Transform);
        }
        Visit(model, model.Transform);
        // A model with no vertices keeps its normalized placement.
        if (verts.Count == 0) return;

        float yMin = float.MaxValue, yMax = float.MinValue;
        foreach (var v in verts) { yMin = Mathf.Min(yMin, v.Y); yMax = Mathf.Max(yMax, v.Y); }
        float height = Mathf.Max(yMax - yMin, 0.001f);
        const int bands = 24;
        var lo = new Vector2[bands];
        var hi = new Vector2[bands];
        for (int i = 0; i < bands; i++) { lo[i] = new Vector2(float.MaxValue, float.MaxValue); hi[i] = new Vector2(float.MinValue, float.MinValue); }
        foreach (var v in verts)
        {
            // Band of a vertex by height: halfway up gives 12, and the topmost vertex, which would
            // give 24, is clamped to 23.
            int b = Mathf.Clamp((int)((v.Y - yMin) / height * bands), 0, bands - 1);
            // Each band's Vector2 holds X in X and Z in Y.
            lo[b] = new Vector2(Mathf.Min(lo[b].X, v.X), Mathf.Min(lo[b].Y, v.Z));
            hi[b] = new Vector2(Mathf.Max(hi[b].X, v.X), Mathf.Max(hi[b].Y, v.Z));
        }
        // An untouched band still has min above max and counts as width 0; otherwise width is the
        // larger of its X and Z extents.
        float Width(int b) => hi[b].X < lo[b].X ? 0f : Mathf.Max(hi[b].X - lo[b].X, hi[b].Y - lo[b].Y);
        int widest = 0;
        // The strict comparison keeps the lowest band on ties.
        for (int i = 1; i < bands; i++) if (Width(i) > Width(widest)) widest = i;
        bool grip;
        float gripNorm;
        if (sword)
        {
            // Between the guard and the near end.
            grip = widest < bands / 2;
            // Centre of the widest band as a fraction of height: band 4 gives 4.5/24 = 0.1875, so
            // the grip is at 0.094; band 20 gives 0.854, so it is at 0.927.
            float n = (widest + 0.5f) / bands;
            gripNorm = grip ? n * 0.5f : (n + 1f) * 0.5f;
        }
        else
        {
            // The head is the widest part; hold the opposite end.
            grip = widest >= bands / 2;
            // A head in the upper half puts the grip 0.12 up; otherwise it goes 0.88 up, near the
            // top.
            gripNorm = grip ? 0.12f : 0.88f;
        }
        // For example, 0.12 × 24 = 2.88 selects band 2, whose X/Z midpoint centres the grip
        // horizontally.
        int gripBand = Mathf.Clamp((int)(gripNorm * bands), 0, bands - 1);
        var center = new Vector3((lo[gripBand].X + hi[gripBand].X) / 2f,
                                 yMin + gripNorm * height,
                                 (lo[gripBand].Y + hi[gripBand].Y) / 2f);
        // An empty grip band has no X/Z extent, so the grip falls back to the vertical axis.
        if (hi[gripBand].X < lo[gripBand].X) center = new Vector3(0f, center.Y, 0f);
        // The shift is applied after the model's transform, so the grip point lands exactly on the
        // parent's origin.
        var t = new Transform3D(Basis.Identity, -center) * model.Transform;
        // A grip found at the top means the model stands upside down.
        if (!grip) t = new Transform3D(new Basis(Vector3.Forward, Mathf.Pi), Vector3.Zero) * t;
        model.Transform = t;
    }

    public static Aabb Bounds(Node3D node, Transform3D nodeTransform)
    {
        // Starts as null so the first mesh's box begins the merge; merging into a default box
        // would drag the origin into the bounds.
        Aabb? total = null;
        void Visit(Node n, Transform3D t)
        {
            if (n is MeshInstance3D mi && mi.Mesh != null)
            {
                // Each mesh's local box is carried through the accumulated transform, giving an
                // axis-aligned box around the transformed one.
                var a = t * mi.GetAabb();
                total = total?.Merge(a) ?? a;
            }
            foreach (var child in n.GetChildren()) if (child is Node3D c) Visit(c, t * c.Transform);
        }
        Visit(node, nodeTransform);
        // With no mesh anywhere, a 0.1 cube at the origin keeps callers from scaling by zero.
        return total ?? new Aabb(Vector3.Zero, Vector3.One * 0.1f);
    }

    private static Node3D Procedural(ItemDef def)
    {
        var node = new Node3D { Name = def.Id };
        var col = new Color(def.Color);
        var rare = new Color(Elderfalls.Shared.Items.RarityColor(def.Rarity));
        // Any rarity above Common adds an accent part in the rarity colour.
        bool glow = def.Rarity > Rarity.Common;
        var oak = new Color(0.32f, 0.20f, 0.12f);
        var dark = new Color(0.18f, 0.17f, 0.16f);

        switch (def.Slot)
        {
            // The when clauses are tested in order, so an id containing "axe" or "mace" never
            // reaches the plain sword case below.
            case Slot.Weapon when def.Id.Contains("axe"):
                Box(node, new Vector3(0.05f, 0.75f, 0.05f), new Vector3(0, 0.2f, 0), oak);
                Box(node, new Vector3(0.30f, 0.20f, 0.04f), new Vector3(0.10f, 0.50f, 0), col, metal: true);
                if (glow) { Box(node, new Vector3(0.03f, 0.18f, 0.05f), new Vector3(0.24f, 0.50f, 0), rare, emissive: true); }
                break;
            case Slot.Weapon when def.Id.Contains("mace"):
                Box(node, new Vector3(0.05f, 0.65f, 0.05f), new Vector3(0, 0.18f, 0), oak);
                Sphere(node, 0.12f, new Vector3(0, 0.55f, 0), col);
                break;
            case Slot.Weapon:
                Box(node, new Vector3(0.045f, 0.20f, 0.045f), new Vector3(0, 0, 0), oak);               // hilt
                Box(node, new Vector3(0.24f, 0.045f, 0.07f), new Vector3(0, 0.11f, 0), dark, metal: true); // guard
                Box(node, new Vector3(0.075f, 0.80f, 0.022f), new Vector3(0, 0.53f, 0), col, metal: true); // blade
                if (glow) { Box(node, new Vector3(0.022f, 0.68f, 0.03f), new Vector3(0, 0.52f, 0), rare, emissive: true); }
                break;
            case Slot.Shield:
                // Every shield but "plank_shield" is metal; the quarter turn about X lays the
                // board's flat face toward +Z.
                var board = Cylinder(node, 0.30f, 0.05f, Vector3.Zero, col, metal: def.Id != "plank_shield");
                board.Rotation = new Vector3(Mathf.Pi / 2, 0, 0);
                // The boss is centred 0.04 out, just in front of the board's 0.025 half-thickness.
                Sphere(node, 0.07f, new Vector3(0, 0, 0.04f), dark); // boss
                if (glow)
                {
                    // Inner and outer radii 0.27 and 0.31 straddle the board's 0.30 edge.
                    var rim = new MeshInstance3D { Mesh = new TorusMesh { InnerRadius = 0.27f, OuterRadius = 0.31f }, MaterialOverride = Material(rare, emissive: true) };
                    rim.Rotation = new Vector3(Mathf.Pi / 2, 0, 0); rim.Position = new Vector3(0, 0, 0.03f);
                    node.AddChild(rim);
                }
                break;
            case Slot.Head:
                // Dome on a brim.
                var dome = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.2f, Height = 0.2f, IsHemisphere = true }, MaterialOverride = Material(col, metal: true) };
                node.AddChild(dome);
                Box(node, new Vector3(0.42f, 0.04f, 0.42f), new Vector3(0, 0.01f, 0), col.Darkened(0.2f), metal: true);
                if (glow) { Box(node, new Vector3(0.26f, 0.05f, 0.05f), new Vector3(0, 0.10f, 0.18f), rare, emissive: true); }
                break;
            case Slot.Chest:
                // Chests with Armor 5 or more are metal; leggings need only 4.
                Box(node, new Vector3(0.44f, 0.50f, 0.24f), Vector3.Zero, col, metal: def.Armor >= 5);
                Sphere(node, 0.10f, new Vector3(-0.25f, 0.20f, 0), col.Darkened(0.15f)); // pauldrons
                Sphere(node, 0.10f, new Vector3(0.25f, 0.20f, 0), col.Darkened(0.15f));
                // The belt glows in the rarity colour on better items and is plain oak on common
                // ones.
                Box(node, new Vector3(0.46f, 0.06f, 0.26f), new Vector3(0, -0.18f, 0), glow ? rare : oak, emissive: glow);
                break;
            case Slot.Legs:
                Box(node, new Vector3(0.38f, 0.10f, 0.20f), new Vector3(0, 0.22f, 0), col.Darkened(0.1f));
                Box(node, new Vector3(0.15f, 0.48f, 0.17f), new Vector3(-0.10f, -0.06f, 0), col, metal: def.Armor >= 4);
                Box(node, new Vector3(0.15f, 0.48f, 0.17f), new Vector3(0.10f, -0.06f, 0), col, metal: def.Armor >= 4);
                if (glow) { Box(node, new Vector3(0.36f, 0.03f, 0.21f), new Vector3(0, 0.15f, 0), rare, emissive: true); }
                break;
            case Slot.Boots:
                // Each offset builds one whole boot, a shaft and a longer darker sole, with an
                // optional glowing band.
                foreach (float sx in new[] { -0.10f, 0.10f })
                {
                    Box(node, new Vector3(0.13f, 0.22f, 0.14f), new Vector3(sx, 0.05f, -0.03f), col);
                    Box(node, new Vector3(0.13f, 0.08f, 0.26f), new Vector3(sx, -0.07f, 0.03f), col.Darkened(0.2f));
                    if (glow) { Box(node, new Vector3(0.14f, 0.025f, 0.15f), new Vector3(sx, 0f, -0.03f), rare, emissive: true); }
                }
                break;
            case Slot.Bags:
                if (def.Id == "rope")
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // Each coil is darkened 0.08 more than the last, so the three coils use
                        // three cached materials.
                        var coil = new MeshInstance3D { Mesh = new TorusMesh { InnerRadius = 0.09f, OuterRadius = 0.16f, Rings = 24, RingSegments = 10 }, MaterialOverride = Material(col.Darkened(i * 0.08f)) };
                        // Coils rise 0.05 and shift 0.01 per step and are tilted 70 degrees so the
                        // stack reads as a coil of rope.
                        coil.Position = new Vector3(0.01f * i, 0.05f * i, 0); coil.RotationDegrees = new Vector3(70, 0, 0);
                        node.AddChild(coil);
                    }
                }
                else
                {
                    Box(node, Vector3.One * 0.3f, Vector3.Zero, col);
                }
                break;
            default:
                Box(node, Vector3.One * 0.3f, Vector3.Zero, col);
                break;
        }
        return node;
    }

    /// <summary>
    /// Float colours are compared exactly, so only identical channel values share a cache entry.
    /// </summary>
    private static StandardMaterial3D Material(Color color, bool metal = false, bool emissive = false)
    {
        // Materials are never changed once handed out, so the same (color, metal, emissive)
        // triple always shares one material.
        if (Materials.TryGetValue((color, metal, emissive), out var m)) return m;
        m = new StandardMaterial3D
        {
            AlbedoColor = color,
            Metallic = metal ? 0.75f : 0f,
            Roughness = metal ? 0.4f : 0.85f,
            EmissionEnabled = emissive,
            Emission = color,
            EmissionEnergyMultiplier = emissive ? 2.5f : 0f,
        };
        Materials[(color, metal, emissive)] = m;
        return m;
    }

    private static MeshInstance3D Box(Node3D parent, Vector3 size, Vector3 pos, Color color, bool metal = false, bool emissive = false)
    {
        var m = new MeshInstance3D { Mesh = new BoxMesh { Size = size }, Position = pos, MaterialOverride = Material(color, metal, emissive) };
        parent.AddChild(m);
        return m;
    }

    /// <summary>
    /// Spheres always take the metal finish, whatever the caller's colour.
    /// </summary>
    private static MeshInstance3D Sphere(Node3D parent, float radius, Vector3 pos, Color color)
    {
        var m = new MeshInstance3D { Mesh = new SphereMesh { Radius = radius, Height = radius * 2 }, Position = pos, MaterialOverride = Material(color, metal: true) };
        parent.AddChild(m);
        return m;
    }

    private static MeshInstance3D Cylinder(Node3D parent, float radius, float height, Vector3 pos, Color color, bool metal)
    {
        var m = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = height }, Position = pos, MaterialOverride = Material(color, metal) };
        parent.AddChild(m);
        return m;
    }
}
