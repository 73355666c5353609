/*
 * Draws a short-lived spell or arrow that flies from caster to target and then bursts. Spawn adds
 * a node to the given parent, and Fly builds the look for its kind: "arrow", "ice", or fire for
 * any other non-empty kind. Fly then tweens the node to the target over FlightSeconds. The build
 * methods store the particle emitter in _trail. On arrival the tween callback reads _trail to
 * leave the trail behind, plays the impact effect on the parent, and frees the node.
 */
using Godot;

namespace JuegoMmo;

// what the caster sends. rays miss nobody, even if the target already stepped away
public partial class Projectile : Godot.Node3D
{
    public const double FlightSeconds = 0.28;
    GpuParticles3D _trail;

    public static void Spawn(Godot.Node parent, Vector3 from, Vector3 to, string kind)
    {
        // an empty kind means nothing is shown and no node is added.
        if (kind.Length == 0) return;
        var p = new Projectile();
        parent.AddChild(p);
        // the path is raised off the ground, e.g. from (0,0,0) to (4,0,0) flies from (0,1.3,0) to
        // (4,1,0).
        p.Fly(from + Vector3.Up * 1.3f, to + Vector3.Up * 1f, kind);
    }

    // compile the shaders where nobody is waiting
    public static void Warm(Godot.Node parent, Vector3 at)
    {
        // these are ordinary projectiles, so each one flies 2 units forward and plays its impact
        // effect like a real cast.
        foreach (var kind in new[] { "arrow", "fire", "ice" }) Spawn(parent, at, at + Vector3.Forward * 2f, kind);
    }

    void Fly(Vector3 from, Vector3 to, string kind)
    {
        Position = from;
        var dir = (to - from).Normalized();
        // when start and end coincide the direction is zero, so the node keeps its default facing.
        if (dir.LengthSquared() > 1e-3f) LookAt(from + dir, Vector3.Up);

        // only ice and fire use this colour; the arrow sets its own trail colour.
        var glow = kind == "ice" ? new Color(0.55f, 0.85f, 1.0f) : new Color(1.0f, 0.5f, 0.15f);
        if (kind == "arrow") BuildArrow();
        else if (kind == "ice") BuildIce(glow);
        else BuildFire(glow);

        var tween = CreateTween();
        tween.TweenProperty(this, "position", to, FlightSeconds);
        // the callback runs after the position tween has finished.
        tween.TweenCallback(Callable.From(() =>
        {
            // the parent outlives this node, so the trail and the impact effect are placed there
            // to survive QueueFree.
            var world = GetParent();
            LeaveTrail(world);
            if (kind == "arrow")
                Vfx.Hit(world, to, false, new Color(0.9f, 0.85f, 0.75f));
            else if (kind == "ice")
                Vfx.IceShatter(world, to);
            else
                Vfx.FireBlast(world, to);
            QueueFree();
        }));
    }

    const float tailSeconds = 0.18f;
    const int tailDots = 18;   // a dot every frame, each dim and wide enough to blur into a line

    // dots left behind in world space
    void LeaveTrail(Godot.Node world)
    {
        if (_trail == null || !GodotObject.IsInstanceValid(_trail)) return;
        var at = _trail.GlobalTransform;
        // the global transform saved above is put back after the move, so the trail stays where it
        // was in the world.
        RemoveChild(_trail);
        world.AddChild(_trail);
        _trail.GlobalTransform = at;
        Vfx.Stop(_trail);
    }

    void BuildArrow()
    {
        var wood = new StandardMaterial3D { AlbedoColor = new Color(0.55f, 0.38f, 0.22f) };
        // LookAt aims -Z at the target, so the head at z -0.38 leads and the trail at +0.3 sits at
        // the tail.
        AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.04f, 0.04f, 0.7f), Material = wood } });
        var head = new MeshInstance3D
        {
            Mesh = new PrismMesh { Size = new Vector3(0.1f, 0.14f, 0.03f), Material = new StandardMaterial3D { AlbedoColor = new Color(0.75f, 0.75f, 0.8f), Metallic = 0.6f } },
            Position = new Vector3(0, 0, -0.38f),
            RotationDegrees = new Vector3(-90, 0, 0),
        };
        AddChild(head);

        var glow = new Color(0.95f, 0.95f, 1f);
        // not one-shot, so dots keep coming for the whole flight; each lives 0.18 s with up to 18
        // alive, which is about 100 per second.
        _trail = Vfx.Particles(tailDots, tailSeconds, Vfx.Dot(0.07f), new ParticleProcessMaterial
        {
            Gravity = Vector3.Zero,
            InitialVelocityMin = 0, InitialVelocityMax = 0.05f,
            ColorRamp = Vfx.Ramp(glow with { A = 0.5f }, glow with { A = 0.25f }, glow with { A = 0f }),
            ScaleCurve = Vfx.Fade(),
        }, oneShot: false, at: new Vector3(0, 0, 0.3f));
        AddChild(_trail);
    }

    void BuildFire(Color glow)
    {
        var flash = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = Vector2.One * 0.55f, Material = Vfx.FlashMaterial },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        flash.SetInstanceShaderParameter("tint", new Color(1.0f, 0.6f, 0.2f));
        flash.SetInstanceShaderParameter("progress", 0.05f);
        AddChild(flash);

        _trail = Vfx.Particles(56, 0.45f, Vfx.Dot(0.34f), new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.08f,
            Spread = 180, InitialVelocityMin = 0.1f, InitialVelocityMax = 0.4f,
            Gravity = new Vector3(0, 1.2f, 0), ScaleMin = 0.6f, ScaleMax = 1.1f,
            ColorRamp = Vfx.Ramp(new Color(1f, 0.9f, 0.6f), glow, new Color(0.5f, 0.06f, 0.02f, 0f)),
            ScaleCurve = Vfx.Fade(),
        });
        AddChild(_trail);
        // the light is added only at graphics quality 1 or higher.
        if (GraphicsSettings.Quality >= 1) AddChild(new OmniLight3D { LightColor = glow, LightEnergy = 2.5f, OmniRange = 4.0f });
    }

    void BuildIce(Color glow)
    {
        AddChild(new MeshInstance3D
        {
            Mesh = new PrismMesh { Size = new Vector3(0.14f, 0.42f, 0.14f), Material = new StandardMaterial3D { AlbedoColor = new Color(0.8f, 0.95f, 1f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded } },
            RotationDegrees = new Vector3(-90, 0, 0),
        });
        var flash = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = Vector2.One * 0.45f, Material = Vfx.FlashMaterial },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        flash.SetInstanceShaderParameter("tint", glow);
        flash.SetInstanceShaderParameter("progress", 0.1f);
        AddChild(flash);

        // negative gravity makes the ice motes sink, while the fire trail's positive gravity makes
        // its embers rise.
        _trail = Vfx.Particles(30, 0.5f, Vfx.Dot(0.09f), new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.1f,
            Spread = 180, InitialVelocityMin = 0.1f, InitialVelocityMax = 0.35f,
            Gravity = new Vector3(0, -0.6f, 0), ColorRamp = Vfx.Ramp(Colors.White, glow, glow with { A = 0f }),
            ScaleCurve = Vfx.Fade(),
        });
        AddChild(_trail);
        if (GraphicsSettings.Quality >= 1) AddChild(new OmniLight3D { LightColor = glow, LightEnergy = 2.0f, OmniRange = 3.5f });
    }
}
