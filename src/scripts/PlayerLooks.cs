using System.Collections.Generic;
using Godot;

namespace JuegoMmo;

// the bodies we have. anyone missing just stays the stand-in the opponent already got
public static class PlayerLooks
{
    readonly static string[] BodyFiles = { "", "citizen", "hunter", "mage" }; // matches the server's body enum

    public const string Male = "res://assets/characters/tripo/hero_knight.glb";
    public const string Female = "res://assets/characters/tripo/hero_female.glb";

    public static float ScaleFor(int gender, int body = 0)
    {
        float baseScale = gender == 1 ? 1.9761598f : 2.3f;
        if (body <= 0 || !Available(gender, body)) return baseScale;
        // rescales an outfit so it stands as tall as the base model. e.g. male base 2.0 high,
        // outfit 2.5: 2.3*2.0/2.5 = 1.84. the 0.1 floor keeps a flat mesh from dividing by zero
        return baseScale * Height(PathOf(gender, 0)) / Mathf.Max(0.1f, Height(PathOf(gender, body)));
    }

    // head height differs per rig
    public static float HeadFor(int gender, int body = 0)
    {
        return gender == 1 ? 2.0f : 2.1f;
    }

    static readonly Dictionary<string, float> Heights = new();

    // measured once and cached
    static float Height(string path)
    {
        if (Heights.TryGetValue(path, out var h)) return h;
        var model = GD.Load<PackedScene>(path).Instantiate<Godot.Node3D>();
        Aabb? all = null;
        foreach (Node m in model.FindChildren("*", nameof(MeshInstance3D), true, false))
        {
            var mesh = ((MeshInstance3D)m).Mesh;
            if (mesh == null) continue;
            var box = mesh.GetAabb();
            all = all.HasValue ? all.Value.Merge(box) : box;
        }
        // the instance never joins the tree, so nothing else frees it
        model.Free();
        // a model with no meshes counts as 1 high. it's cached like any other
        return Heights[path] = all.HasValue ? all.Value.Size.Y : 1f;
    }

    /// <summary>
    /// body 0 or out of range gives the base gender model, so the empty first entry is never read
    /// </summary>
    static string PathOf(int gender, int body) =>
        body > 0 && body < BodyFiles.Length
            ? $"res://assets/characters/tripo/outfit_{(gender == 1 ? "female" : "male")}_{BodyFiles[body]}.glb"
            : (gender == 1 ? Female : Male);

    public static bool Available(int gender, int body) => ResourceLoader.Exists(PathOf(gender, body));

    // we pick the path (the exact one the server granted), the server picks body names, never a path
    public static string ModelFor(int gender, int body = 0)
    {
        // a missing outfit file gets the base model too
        if (!Available(gender, body)) return PathOf(gender, 0);
        return PathOf(gender, body);
    }
}
