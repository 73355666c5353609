/*
 * Places a golden bobbing "!" label with rising sparkles over each map reward and quest chest,
 * then hides each one once the local player's finished-quest list holds its id or its group.
 * _Ready builds one Beacon per chest from the parent World's map rewards (skipping stashes) and
 * Quests.Chests, which carry no group. _Process animates only visible beacons every frame, and
 * every half second it recomputes visibility from the player's finished quests and the world's
 * ViewFloor. MarkerAt lets callers hit-test the visible marks in screen space.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Elderfalls.Shared;

namespace JuegoMmo;

/// <summary>Golden "!" + sparkles above every world chest / search reward this
/// client hasn't completed, so players can spot loot after forgetting where they saw it.
/// Visible on the floor being viewed until the chest's quest (or its group) is done.</summary>
public partial class ChestBeacons : Node3D
{
    /// <summary>
    /// Filled once in _Ready; MarkerAt and _Process both walk it in insertion order.
    /// </summary>
    private readonly List<Beacon> _beacons = [];
    private World _world;
    /// <summary>
    /// Seconds left until the next visibility pass; starting at 0 makes the first _Process run the
    /// pass at once.
    /// </summary>
    private double _check;
    public const float PedestalHeight = 0.53f;
    private const float MarkHeight = 0.95f;

    private sealed record Beacon(string Id, string Group, int Floor, Vector2I Tile, Node3D Root, Node3D Mark);

    public static ChestBeacons Instance { get; private set; }
    public static float ChestTop => 1.21f;

    public override void _EnterTree() => Instance = this;
    public override void _ExitTree()
    {
        // Cleared only if no other instance has since claimed the static slot.
        if (Instance == this) Instance = null;
    }

    public override void _Ready()
    {
        _world = GetParent<World>();
        // Campsite stashes are pre-placed world furniture — not quest/search markers.
        foreach (var r in _world.Map.Rewards.Where(r => !Furniture.IsStash(r.Id)))
            Add(r.Id, r.Group, r.X, r.Y, r.Level);
        foreach (var q in Quests.Chests)
            Add(q.Id, "", q.X, q.Y, q.Level);
    }

    private void Add(string id, string group, int x, int y, int floor)
    {
        // The root holds the tile's world position; the label and sparkles are offsets from it.
        var root = new Node3D { Position = GameConfig.TileToWorld(new Vector2I(x, y)) };
        var mark = new Label3D
        {
            Text = "!",
            FontSize = 120,
            OutlineSize = 22,
            Modulate = new Color(1, 0.82f, 0.25f),
            OutlineModulate = new Color(0.25f, 0.12f, 0.02f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            PixelSize = 0.006f,
            Shaded = false,
            RenderPriority = 2,
        };
        // Rest height 1.21 + 0.95 = 2.16 above the root, the centre that _Process bobs around.
        mark.Position = Vector3.Up * (ChestTop + MarkHeight);
        root.AddChild(mark);
        root.AddChild(Sparkles());
        AddChild(root);
        _beacons.Add(new Beacon(id, group, floor, new Vector2I(x, y), root, mark));
    }

    private static GpuParticles3D Sparkles()
    {
        // Alpha is 0 at both ends and 0.9 at 0.25, so each sparkle fades in quickly and fades out
        // over the rest of its 1.8 s life.
        var fade = new Gradient();
        fade.SetColor(0, new Color(1, 0.9f, 0.5f, 0f));
        fade.SetColor(1, new Color(1, 0.75f, 0.3f, 0f));
        fade.AddPoint(0.25f, new Color(1, 0.92f, 0.6f, 0.9f));

        var dot = new Gradient();
        dot.SetColor(0, Colors.White);
        dot.SetColor(1, new Color(1, 1, 1, 0));
        // A 32×32 radial fade from an opaque white centre to a transparent edge gives each quad a
        // soft round dot.
        var dotTex = new GradientTexture2D
        {
            Gradient = dot,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(0.5f, 0f),
            Width = 32,
            Height = 32,
        };

        return new GpuParticles3D
        {
            Amount = 14,
            Lifetime = 1.8,
            Position = Vector3.Up * 0.4f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = new ParticleProcessMaterial
            {
                EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
                EmissionBoxExtents = new Vector3(0.45f, 0.35f, 0.45f),
                Direction = Vector3.Up,
                Spread = 20f,
                InitialVelocityMin = 0.15f,
                InitialVelocityMax = 0.35f,
                Gravity = new Vector3(0, 0.15f, 0),
                ScaleMin = 0.6f,
                ScaleMax = 1.2f,
                ColorRamp = new GradientTexture1D { Gradient = fade },
            },
            DrawPass1 = new QuadMesh
            {
                Size = Vector2.One * 0.07f,
                Material = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                    VertexColorUseAsAlbedo = true,
                    BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                    AlbedoTexture = dotTex,
                },
            },
        };
    }

    /// Tile of the visible beacon whose mark projects within `radius` of an on-screen
    /// point. Null = nothing there.
    public Vector2I? MarkerAt(Vector2 screen, System.Func<Vector3, Vector2?> toScreen, float radius)
    {
        // Returns the first match in list order, so overlapping marks resolve to the earliest
        // beacon added; a null from toScreen skips that beacon.
        foreach (var b in _beacons)
            if (b.Root.Visible && toScreen(b.Mark.GlobalPosition) is { } s && s.DistanceTo(screen) <= radius)
                return b.Tile;
        return null;
    }

    public override void _Process(double delta)
    {
        // Phase comes from engine uptime, so every beacon bobs in step.
        float t = (float)(Time.GetTicksMsec() / 1000.0);
        foreach (var b in _beacons)
        {
            if (!b.Root.Visible) continue;
            var p = b.Mark.Position;
            // Bobs ±0.08 around 2.16 at 2.4 rad/s (about a 2.6 s cycle).
            p.Y = ChestTop + MarkHeight + Mathf.Sin(t * 2.4f) * 0.08f;
            b.Mark.Position = p;
            // Scale pulses between 0.92 and 1.08 at twice the bob rate.
            b.Mark.Scale = Vector3.One * (1f + 0.08f * Mathf.Sin(t * 4.8f));
        }
        if ((_check -= delta) > 0) return;
        _check = 0.5;
        // With no Player in the "player" group, done is null and every beacon is hidden.
        var done = (GetTree().GetFirstNodeInGroup("player") as Player)?.Sheet.Quests.Done;
        // A beacon shows only on the viewed floor while neither its id nor its non-empty group is
        // in done.
        foreach (var b in _beacons)
            b.Root.Visible = b.Floor == _world.ViewFloor && done != null && !done.Contains(b.Id)
                && (b.Group.Length == 0 || !done.Contains(b.Group));
    }
}
