using Godot;
using System.Collections.Generic;

namespace JuegoMmo;

/// Decals where creatures bleed or fall: flat quads lying on the floor, each using one of a small pool of
/// procedural splat textures. Stains fade out after a while; creatures whose blood is "none" leave none.
public partial class BloodSplats : Node
{
    const int Variants = 4;
    static readonly List<Texture2D> Textures = new();
    readonly List<(MeshInstance3D node, int floor)> _splats = new();
    readonly RandomNumberGenerator _rng = new();
    /// Slight per-stain lift so coplanar quads never z-fight where they overlap.
    float _lift;

    public override void _Ready()
    {
        // Textures are static and shared by every instance, so they are built only once.
        if (Textures.Count == 0) for (int i = 0; i < Variants; i++) Textures.Add(MakeTexture(i));
        Creature.Damaged += OnDamaged;
        Creature.Died += OnDied;
    }

    public override void _ExitTree()
    {
        // The events are static, so they would keep calling this node after it leaves the tree
        // unless unsubscribed here.
        Creature.Damaged -= OnDamaged;
        Creature.Died -= OnDied;
    }

    /// Drops stains that have already been freed and only shows the stains on the floor the local player
    /// looks at.
    public override void _Process(double delta)
    {
        if (GetTree().GetFirstNodeInGroup("player") is not Player player) return;
        // Stains free themselves when their fade ends, so stale entries are dropped here first.
        _splats.RemoveAll(s => !GodotObject.IsInstanceValid(s.node));
        foreach (var (node, floor) in _splats) node.Visible = floor == player.World.ViewFloor;
    }

    void OnDamaged(Creature who, int amount)
    {
        // NPCs leave no stain when wounded; bigger hits leave bigger stains.
        if (amount > 0 && who is not Npc) Spawn(who, 0.45f + Mathf.Min(amount, 40) / 80f, 12f);
    }

    /// Bigger and longer-lived than a wound splash.
    void OnDied(Creature who, Creature killer) => Spawn(who, 1.1f, 45f);

    /// "blood" prints crimson, "oil" black, "none" leaves nothing.
    void Spawn(Creature who, float size, float seconds)
    {
        Color? color = who.Blood switch
        {
            "none" => null,
            "oil" => new Color(0.08f, 0.07f, 0.06f, 0.85f),
            _ => new Color(0.55f, 0.02f, 0.02f, 0.9f),
        };
        if (color is not Color c || who.World is null) return;
        var material = new StandardMaterial3D
        {
            AlbedoTexture = Textures[_rng.RandiRange(0, Variants - 1)],
            AlbedoColor = c,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Roughness = 0.35f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        var mesh = new MeshInstance3D { Mesh = new QuadMesh { Size = Vector2.One * size }, MaterialOverride = material, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        // Height steps 0.0007 per stain and wraps below 0.02, so about 28 stains pass before
        // heights repeat. For example, 0.0196 becomes 0.0003.
        _lift = (_lift + 0.0007f) % 0.02f;
        var tile = GameConfig.TileToWorld(who.Tile);
        var offset = new Vector3(_rng.RandfRange(-0.2f, 0.2f), 0.012f + _lift, _rng.RandfRange(-0.2f, 0.2f));
        // A -90° turn about X lays the upright quad flat on the floor. A random spin about Y
        // varies the splats.
        mesh.Transform = new Transform3D(new Basis(Vector3.Right, -Mathf.Pi / 2f).Rotated(Vector3.Up, _rng.RandfRange(0f, Mathf.Tau)), tile + offset);
        who.World.AddChild(mesh);
        _splats.Add((mesh, who.Floor));
        var fade = mesh.CreateTween();
        fade.TweenInterval(seconds);
        fade.TweenProperty(material, "albedo_color:a", 0.0, 4.0);
        fade.TweenCallback(Callable.From(mesh.QueueFree));
    }

    /// Procedural splat: a main blob plus satellite droplets with soft (hard-cored) edges. Deterministic per
    /// seed so every variant looks the same on every client.
    static Texture2D MakeTexture(int seed)
    {
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 7919 + 13) };
        var blobs = new List<(Vector2 c, float r)> { (new Vector2(32, 32), rng.RandfRange(11f, 15f)) };
        for (int i = 0; i < 7; i++)
        {
            float angle = rng.RandfRange(0f, Mathf.Tau), dist = rng.RandfRange(6f, 20f);
            // The farthest droplet edge is 20 + 7 = 27 px from the centre, so it stays inside the
            // 64 px image.
            blobs.Add((new Vector2(32, 32) + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * dist, rng.RandfRange(2.5f, 7f)));
        }
        var image = Image.CreateEmpty(64, 64, false, Image.Format.Rgba8);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float alpha = 0f;
                // Alpha is 0.5 at each blob's radius and ramps over 2.5 px, so it is opaque 1.25
                // px inside and clear 1.25 px outside. Overlapping blobs merge by taking the max.
                foreach (var (c, r) in blobs) alpha = Mathf.Max(alpha, Mathf.Clamp((r - new Vector2(x, y).DistanceTo(c)) / 2.5f + 0.5f, 0f, 1f));
                image.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        return ImageTexture.CreateFromImage(image);
    }
}
