/*
 * Spawns short-lived procedural visual effects (particle bursts, ground rings, light pillars,
 * camera-facing flashes and fading lights) under a given parent node. Each public effect first
 * creates a holder node through Holder, whose scene-tree timer frees it and all its pieces. The
 * pieces are built by shared helpers such as Particles, Flash, Light, Pillar, Ring and Quad.
 * Meshes, curves and materials are built lazily and cached in static fields, while each instance
 * gets its colour and timing from 'tint' and 'progress' shader parameters driven by tweens.
 * Particle counts scale with the graphics quality, and lights are skipped at quality 0. While this
 * node is in the tree, it turns each Creature.Damaged event into a Hit effect, and Warm runs most
 * effects once out of sight.
 */
using System.Collections.Generic;
using Godot;

namespace JuegoMmo;

/// <summary>Efectos visuales procedurales: cada llamada crea el efecto al
/// instante y se borra sola. Como nodo, escucha el daño de las criaturas para
/// pintar los impactos.</summary>
public partial class Vfx : Node
{
    #region Recursos compartidos
    // Mallas y materiales compartidos entre efectos, creados una sola vez.
    static readonly Dictionary<float, QuadMesh> Dots = new();
    /// <summary>
    /// Together with Dots, these caches are keyed by the exact float size. The first Dot or Smoke
    /// call for a size builds one quad, and every later call with that same value reuses it.
    /// </summary>
    static readonly Dictionary<float, QuadMesh> Smokes = new();
    /// <summary>
    /// Streak meshes are keyed by the (width, length) pair, so Streak() and Streak(0.045f, 0.32f)
    /// return the same mesh.
    /// </summary>
    static readonly Dictionary<(float, float), ArrayMesh> Streaks = new();
    /// <summary>
    /// Each curve is built on the first call to Fade or Grow and then shared by every emitter that
    /// asks for it.
    /// </summary>
    static CurveTexture _fade, _grow;
    /// <summary>
    /// This is the radial soft-edge texture that the three StandardMaterial3D instances below all
    /// sample.
    /// </summary>
    static Texture2D _soft;
    /// <summary>
    /// AddMaterial, LineMaterial and SmokeMaterial fill these lazily, and each material is then
    /// shared by every mesh that uses it.
    /// </summary>
    static StandardMaterial3D _add, _addLine, _smoke;
    #endregion

    #region Ajustes
    // A baja calidad se gastan menos partículas y no se encienden luces.
    static float Density => GraphicsSettings.Quality switch
    {
        0 => 0.4f,  // Bajo
        1 => 0.7f,  // Medio
        2 => 1.0f,  // Alto
        _ => 1.3f,  // Ultra
    };

    /// <summary>
    /// Light checks this itself and returns early at quality 0, so effects call it without testing
    /// first.
    /// </summary>
    static bool Lights => GraphicsSettings.Quality >= 1;

    /// <summary>
    /// Scales a base particle count by Density, rounds it, and keeps a floor of two so an emitter
    /// is never empty. For example, N(12) gives 5 at quality 0 (12 × 0.4 = 4.8) and 16 at Ultra
    /// (15.6). N(3) at quality 0 gives 1.2 → 1, which is raised to 2.
    /// </summary>
    static int N(int amount) => Mathf.Max(2, Mathf.RoundToInt(amount * Density));
    #endregion

    #region Avisos del juego
    /// <summary>
    /// Subscribing here and unsubscribing in _ExitTree limits the static handler to the time this
    /// node spends in the tree. Without the removal, the event would keep calling OnDamaged after
    /// the node has left.
    /// </summary>
    public override void _Ready()
    {
        Creature.Damaged += OnDamaged;
    }

    public override void _ExitTree()
    {
        Creature.Damaged -= OnDamaged;
    }

    /// <summary>Chispas en cada golpe recibido, algo desplazadas hacia quien
    /// atacó.</summary>
    static void OnDamaged(Creature who, int amount)
    {
        // Skips zero or negative damage, any Npc, and creatures with no parent, because the effect
        // is placed in the parent's space as a sibling of the creature.
        if (amount <= 0 || who is Npc || who.GetParent() is not { } parent)
            return;
        // Points horizontally toward the last attacker if it is still a valid object. Y is zeroed
        // so the sparks only shift sideways, and both positions are read as local positions.
        Vector3 from = who.LastAttacker is { } by && GodotObject.IsInstanceValid(by)
            ? (by.Position - who.Position) with { Y = 0 }
            : Vector3.Zero;
        // Places the sparks one unit above the creature, nudged 0.35 toward the attacker when the
        // attacker is more than 0.1 away (squared length over 0.01). Damage of 25 or more selects
        // the heavy version.
        Hit(parent, who.Position + Vector3.Up + (from.LengthSquared() > 0.01f
            ? from.Normalized() * 0.35f : Vector3.Zero), heavy: amount >= 25);
    }
    #endregion

    #region Combate
    /// <summary>Flash del impacto: chispa brillante + salpicadura que cae.</summary>
    public static void Hit(Node parent, Vector3 at, bool heavy = false, Color? tint = null)
    {
        Color color = tint ?? new Color(1.0f, 0.78f, 0.45f);
        // The holder lives 0.6 s plus Holder's 0.2 s margin, which outlasts the 0.35 s sparks, the
        // 0.14 s flash and the 0.2 s light.
        Node3D root = Holder(parent, at, 0.6f);

        // Chispas: estiradas hacia arriba, caen siguiendo su propio rumbo.
        int amount = N(heavy ? 22 : 12);
        float lifetime = 0.35f;
        // ParticleFlagAlignY turns each streak's long Y axis along its velocity, so every spark
        // stretches along its own path.
        ArrayMesh streak = Streak();
        var process = new ParticleProcessMaterial
        {
            Direction = Vector3.Up,
            Spread = 85,
            InitialVelocityMin = 2.5f,
            InitialVelocityMax = heavy ? 6.0f : 4.5f,
            Gravity = new Vector3(0, -9, 0),
            DampingMin = 2, DampingMax = 4,
            ParticleFlagAlignY = true,
            ScaleMin = 0.6f, ScaleMax = 1.2f,
            ColorRamp = Ramp(Colors.White, color, color with { A = 0 }), // blanco -> tinte -> fuera
        };
        // Emits at the holder's origin with the default explosiveness of 1, so all sparks leave
        // together in a single one-shot burst.
        root.AddChild(Particles(amount, lifetime, streak, process, at: Vector3.Zero));

        // Heavy hits get a larger flash (0.9 instead of 0.6) and the only light in this effect,
        // which Light still skips at quality 0.
        Flash(root, Vector3.Zero, color, heavy ? 0.9f : 0.6f, 0.14f);
        if (heavy)
            Light(root, color, 2.5f, 4.0f, 0.2f);
    }

    /// <summary>Curación: pilar de luz, anillo y motas que suben.</summary>
    public static void Heal(Node parent, Vector3 feet, Color? tint = null)
    {
        Color color = tint ?? new Color(0.45f, 1.0f, 0.6f);
        // The 1.5 s holder outlasts the longest pieces, the 1.2 s pillar and the 1.1 s motes.
        Node3D root = Holder(parent, feet, 1.5f);

        Pillar(root, color, radius: 0.55f, height: 2.6f, seconds: 1.2f);
        Ring(root, color, size: 1.6f, seconds: 0.9f);

        // Motes rise from a flat ring between radii 0.2 and 0.55 around the feet, with no gravity.
        // Explosiveness 0.35 spreads their launch over part of the cycle instead of releasing them
        // all at once.
        int amount = N(36);
        float lifetime = 1.1f;
        var process = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = 0.55f,
            EmissionRingInnerRadius = 0.2f,
            EmissionRingHeight = 0.2f,
            Direction = Vector3.Up,
            Spread = 8,
            InitialVelocityMin = 1.2f,
            InitialVelocityMax = 2.4f,
            Gravity = Vector3.Zero, // Sube y ya.
            DampingMin = 0.8f,
            DampingMax = 1.5f,
            ScaleMin = 0.5f, ScaleMax = 1.1f,
            ColorRamp = Ramp(Colors.White, color, color with { A = 0 }),
            ScaleCurve = Fade(), // Crece un instante y se encoge al morir.
        };
        root.AddChild(Particles(amount, lifetime, Dot(0.11f), process, explosiveness: 0.35f));
        // The light sits 1.2 above the feet and fades over the same 1.1 s as the motes.
        Light(root, color, 2.2f, 5, seconds: 1.1f, height: 1.2f);
    }

    /// <summary>Prisa: anillo azul, estelas y viento en los pies mientras dure.</summary>
    public static void Haste(Creature who, float seconds)
    {
        // Without a parent nothing is spawned at all, not even the wind on the creature.
        if (who.GetParent() is not { } parent)
            return;
        Color color = new(0.55f, 0.85f, 1.0f);
        // The ring and streaks stay where the haste began; only the wind added below follows the
        // creature.
        Node3D root = Holder(parent, who.Position, 0.9f);
        Ring(root, color, 1.4f, 0.55f);

        // Estelas verticales alrededor de los pies.
        int amount = N(18);
        float lifetime = 0.5f;
        ArrayMesh streak = Streak();
        var process = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = 0.45f, EmissionRingInnerRadius = 0.4f, EmissionRingHeight = 0.05f,
            Direction = Vector3.Up,
            Spread = 30,
            InitialVelocityMin = 1.5f,
            InitialVelocityMax = 3.0f,
            Gravity = Vector3.Zero,
            DampingMin = 2, DampingMax = 3,
            ParticleFlagAlignY = true,
            ColorRamp = Ramp(Colors.White, color, color with { A = 0 }),
        };
        // The fifth argument is explosiveness 0.8, so most streaks leave together and the rest
        // trickle out.
        root.AddChild(Particles(amount, lifetime, streak, process, 0.8f));

        // Viento continuo en los pies, hijo del bicho para que lo siga; antes se
        // quita el que pudiera quedar de otra prisa.
        var old = who.GetChildren();
        // Removes any earlier wind by its node name before adding the new one, so repeated haste
        // never stacks emitters. GetChildren returns a snapshot array, so removing during the loop
        // does not skip entries. RemoveChild detaches the node at once, and QueueFree deletes it
        // later.
        for (int g = 0; g < old.Count; g++)
            if (old[g].Name == "VientoPies") { who.RemoveChild(old[g]); old[g].QueueFree(); }
        int ownAmount = N(16);
        float ownLifetime = 0.45f;
        ArrayMesh ownStreak = Streak(0.02f, 0.3f);
        var ownProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = 0.3f, EmissionRingInnerRadius = 0.15f, EmissionRingHeight = 0.05f,
            Direction = Vector3.Up,
            Spread = 60,
            InitialVelocityMin = 0.2f,
            InitialVelocityMax = 0.6f,
            Gravity = Vector3.Zero,
            ParticleFlagAlignY = true,
            ColorRamp = Ramp(color with { A = 0.7f }, color with { A = 0.35f }, color with { A = 0 }),
        };
        // With oneShot false the emitter runs continuously, and Particles then forces
        // explosiveness to 0 whatever value is passed.
        var wind = Particles(ownAmount, ownLifetime, ownStreak, ownProcess, 1.0f, false);
        // This name is what the removal loop above searches for on the next haste.
        wind.Name = "VientoPies";
        wind.Position = Vector3.Up * 0.15f;
        // The wind is not under the holder, so the holder's timer never frees it; Stop is what
        // ends it.
        who.AddChild(wind); // al ser hijo del bicho lo sigue
        // After 'seconds' emission stops. The node is freed once its last particles have lived out
        // the 0.45 s lifetime plus 0.1 s.
        Stop(wind, seconds);
    }

    /// <summary>Torbellino: barrido naranja alrededor del punto donde golpea.</summary>
    public static void Whirl(Node parent, Vector3 feet, Color? tint = null)
    {
        Color color = tint ?? new Color(1.0f, 0.55f, 0.22f);
        Node3D root = Holder(parent, feet, 0.9f);

        // Cuchillada en arco alrededor del punto.
        MeshInstance3D slash = Quad(SlashMaterial, 3.4f, color, 0.42f);
        // Raised 0.9 so the flat slash ring surrounds the target above the ground. Quad gave it a
        // 0.42 s sweep, which starts when the node enters the tree on the next line.
        slash.Position = Vector3.Up * 0.9f;
        root.AddChild(slash);

        // The ground ring uses 60% alpha, which the ring shader multiplies into its opacity
        // through tint.a.
        Ring(root, color with { A = 0.6f }, 2.2f, 0.5f); // molinete en el suelo (a ras, no como muro)

        // Los destellos barren el círculo y caen.
        int amount = N(26);
        float lifetime = 0.45f;
        ArrayMesh streak = Streak();
        // Sparks start on a ring of radius 1.0 to 1.2 and get an outward radial speed of 2 to 4 on
        // top of the upward launch. They therefore fly off the circle and then fall under gravity.
        var process = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = 1.2f,
            EmissionRingInnerRadius = 1.0f,
            EmissionRingHeight = 0.1f,
            Direction = Vector3.Up,
            Spread = 70,
            InitialVelocityMin = 1.5f,
            InitialVelocityMax = 4.0f,
            RadialVelocityMin = 2,
            RadialVelocityMax = 4,
            Gravity = new Vector3(0, -6, 0),
            ParticleFlagAlignY = true,
            ColorRamp = Ramp(Colors.White, color, color with { A = 0 }),
        };
        // Explosiveness 0.6, emitted 0.8 above the feet, close to the slash height.
        root.AddChild(Particles(amount, lifetime, streak, process, 0.6f, at: Vector3.Up * 0.8f));

        // Adds a ring of dust with radius 1.1 near the ground, pushed outward from the centre.
        root.AddChild(Dust(N(14), 1.1f));
        Light(root, color, 3.0f, 5.0f, seconds: 0.35f, height: 0.9f);
    }
    #endregion

    #region Terreno y ciclo de vida
    /// <summary>Subir de nivel: pilar dorado, anillo, motas y destello.</summary>
    public static void LevelUp(Node parent, Vector3 feet)
    {
        Color gold = new(1.0f, 0.82f, 0.32f);
        // The 2.2 s holder covers the longest pieces, the 1.8 s pillar and the 1.6 s motes.
        Node3D root = Holder(parent, feet, 2.2f);

        // The pillar is 4.5 high, and its tint alpha of 0.75 scales the whole shader opacity.
        Pillar(root, gold with { A = 0.75f }, radius: 0.75f, height: 4.5f, seconds: 1.8f);
        Ring(root, gold, size: 3.2f, seconds: 1.1f);
        // Golden motes feel a slight downward gravity of 0.4, so they slow as they rise.
        // Explosiveness 0.15 releases them almost evenly across the cycle.
        root.AddChild(Particles(N(36), 1.6f, Dot(0.09f), new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = 0.9f, EmissionRingInnerRadius = 0.3f, EmissionRingHeight = 0.1f,
            Direction = Vector3.Up,
            Spread = 12,
            InitialVelocityMin = 1.5f, InitialVelocityMax = 3.5f,
            Gravity = new Vector3(0, -0.4f, 0),
            DampingMin = 0.5f, DampingMax = 1.0f,
            ScaleMin = 0.5f, ScaleMax = 1.3f,
            ColorRamp = Ramp(new Color(1, 0.92f, 0.6f), gold, new Color(1, 0.5f, 0.1f, 0)),
            ScaleCurve = Fade(),
        }, 0.15f));
        // The flash sits 1.1 above the feet instead of at ground level.
        Flash(root, Vector3.Up * 1.1f, gold with { A = 0.6f }, 0.8f, 0.25f);
        Light(root, gold, 1.4f, 5, seconds: 1.4f, height: 1.4f);
    }

    /// <summary>Muerte: humo que sube y motas pálidas.</summary>
    public static void Death(Node parent, Vector3 feet)
    {
        // The 2.4 s holder covers the 1.8 s smoke and the 1.4 s motes.
        Node3D root = Holder(parent, feet, 2.4f);

        // Smoke uses the alpha-blended Smoke mesh rather than the additive Dot, so it can darken
        // what lies behind it. Grow scales each puff from 0.4 to 1.6, while the ramp fades its
        // alpha from 0.8 to 0.
        root.AddChild(Particles(N(16), 1.8f, Smoke(1.2f), new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.45f,
            Direction = Vector3.Up,
            Spread = 25,
            InitialVelocityMin = 0.4f,
            InitialVelocityMax = 0.9f,
            Gravity = new Vector3(0, 0.3f, 0),
            DampingMin = 0.5f, DampingMax = 1.0f,
            ScaleMin = 0.6f, ScaleMax = 1.2f,
            AngleMin = 0, AngleMax = 360,
            ColorRamp = Ramp(new Color(0.16f, 0.14f, 0.2f, 0.8f), new Color(0.2f, 0.18f, 0.26f, 0.55f), new Color(0.25f, 0.24f, 0.3f, 0)),
            ScaleCurve = Grow(),
        }, 0.7f, at: Vector3.Up * 0.5f));

        // The pale motes start fully opaque, drop to 0.6 alpha at the middle stop, and end
        // transparent.
        Color mote = new(0.75f, 0.8f, 1.0f);
        root.AddChild(Particles(N(16), 1.4f, Dot(0.08f), new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.4f,
            Direction = Vector3.Up,
            Spread = 15,
            InitialVelocityMin = 0.8f,
            InitialVelocityMax = 1.8f,
            Gravity = Vector3.Zero,
            DampingMin = 0.3f, DampingMax = 0.8f,
            ColorRamp = Ramp(mote, mote with { A = 0.6f }, mote with { A = 0 }),
            ScaleCurve = Fade(),
        }, 0.5f, at: Vector3.Up * 0.7f));
    }

    /// <summary>Estallido genérico de color en un punto.</summary>
    public static void Burst(Node parent, Vector3 feet, Color color, float radius = 0.8f)
    {
        Node3D root = Holder(parent, feet, 1.3f);
        // The ring's size is 2.2 × radius, which is 1.76 with the default radius of 0.8.
        Ring(root, color, radius * 2.2f, 0.7f);
        // The count grows with the radius. The default 0.8 gives 16 + 9.6 = 25.6 → 26 before
        // density, and a radius of 2 gives 40.
        int amount = N(Mathf.RoundToInt(16 + radius * 12));
        root.AddChild(Particles(amount, 0.9f, Dot(0.1f), new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = radius * 0.6f,
            EmissionRingInnerRadius = 0.1f,
            EmissionRingHeight = 0.2f,
            Direction = Vector3.Up,
            Spread = 20,
            InitialVelocityMin = 1.0f,
            InitialVelocityMax = 2.2f,
            Gravity = Vector3.Zero,
            DampingMin = 1.0f, DampingMax = 2.0f,
            ScaleMin = 0.5f, ScaleMax = 1.1f,
            ColorRamp = Ramp(Colors.White, color, color with { A = 0 }),
            ScaleCurve = Fade(),
        }, 0.7f));
        // Flash size is 0.6 + radius × 0.5, which is 1.0 at the default radius. The light range is
        // 4 × radius, which is 3.2.
        Flash(root, Vector3.Up * 0.9f, color, 0.6f + radius * 0.5f, 0.25f);
        Light(root, color, 2.5f, radius * 4, 0.6f, 1.0f);
    }

    /// <summary>Explosión de bola de fuego: núcleo encendido, astillas y humo.</summary>
    public static void FireBlast(Node parent, Vector3 at)
    {
        Color fire = new(1.0f, 0.5f, 0.12f);
        Node3D root = Holder(parent, at, 1.4f);

        // The flash colour carries alpha 0.7, which the flash shader multiplies into its opacity.
        Flash(root, Vector3.Zero, new Color(1.0f, 0.55f, 0.2f, 0.7f), 0.9f, 0.18f);

        // Núcleo: amarillento al nacer, rojo oscuro al apagarse.
        int amount = N(30);
        // Large 0.42 dots are thrown in every direction (spread 180) and braked hard by damping of
        // 4 to 6. The core therefore stays bunched and drifts up under the positive gravity.
        root.AddChild(Particles(amount, 0.55f, Dot(0.42f), new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.15f,
            Spread = 180,
            InitialVelocityMin = 1.5f,
            InitialVelocityMax = 3.0f,
            Gravity = new Vector3(0, 1.5f, 0), // Hacia arriba.
            DampingMin = 4, DampingMax = 6,
            ScaleMin = 0.6f, ScaleMax = 1.2f,
            ColorRamp = Ramp(new Color(1, 0.72f, 0.3f), fire, new Color(0.6f, 0.08f, 0.02f, 0)),
            ScaleCurve = Fade(),
        }));

        // Astillas encendidas que saltan.
        ArrayMesh streak = Streak();
        var shardProcess = new ParticleProcessMaterial
        {
            Direction = Vector3.Up,
            Spread = 90,
            InitialVelocityMin = 3.0f,
            InitialVelocityMax = 6.0f,
            Gravity = new Vector3(0, -8, 0),
            ParticleFlagAlignY = true,
            ColorRamp = Ramp(new Color(1, 0.85f, 0.5f), fire, fire with { A = 0 }),
        };
        // The shards use the default explosiveness of 1, so they all leave at once together with
        // the core.
        root.AddChild(Particles(N(14), 0.6f, streak, shardProcess));

        // Humo oscuro que sube.
        root.AddChild(Particles(N(8), 1.2f, Smoke(0.7f), new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.2f,
            Direction = Vector3.Up,
            Spread = 40,
            InitialVelocityMin = 0.4f,
            InitialVelocityMax = 1.0f,
            Gravity = new Vector3(0, 0.6f, 0),
            AngleMin = 0, AngleMax = 360,
            ColorRamp = Ramp(new Color(0.2f, 0.17f, 0.15f, 0.45f), new Color(0.2f, 0.18f, 0.17f, 0.25f), new Color(0.2f, 0.2f, 0.2f, 0)),
            ScaleCurve = Grow(),
        }, 0.6f));
        // Energy 4 fading over 0.45 s, with the light left at the blast centre (height 0).
        Light(root, fire, 4, 6, 0.45f);
    }

    /// <summary>Llamas (o escarcha) sobre una lista de mosaicos: una lengua por
    /// mosaico y rescoldos por encima. Se apagan solas.</summary>
    public static void AreaFlames(Node parent, IReadOnlyList<Vector3> tiles, bool ice = false)
    {
        // Returns when there are no tiles, and when the parent is outside the tree, because Holder
        // takes its timer from the tree.
        if (tiles.Count == 0 || !parent.IsInsideTree())
            return;
        // The holder goes at the average tile position. For example, tiles at (0,0,0) and (2,0,0)
        // give a centre of (1,0,0).
        Vector3 center = Vector3.Zero;
        foreach (var tile in tiles)
            center += tile;
        center /= tiles.Count;
        Color color = ice ? new Color(0.6f, 0.88f, 1f) : new Color(1f, 0.5f, 0.12f);
        // The 0.9 s holder covers the 0.7 s flames, the 0.5 s embers and the 0.55 s light.
        Node3D root = Holder(parent, center, 0.9f);

        // La posición de cada partícula se lee de una textura de puntos: un
        // punto por mosaico, relativo al centro.
        Image spots = Image.CreateEmpty(tiles.Count, 1, false, Image.Format.Rgbf);
        // Writes one pixel per tile into a single-row float image, so negative offsets survive.
        // RGB holds the offset from the centre, and G is fixed at 0.15 so each tongue starts just
        // above its tile. With the two tiles above, the offsets are (-1, 0.15, 0) and (1, 0.15,
        // 0).
        for (int i = 0; i < tiles.Count; i++)
        {
            Vector3 offset = tiles[i] - center;
            spots.SetPixel(i, 0, new Color(offset.X, 0.15f, offset.Z));
        }
        // Both emitters below share this texture and read tiles.Count points from it.
        var spawn = ImageTexture.CreateFromImage(spots);

        // Fuego naranja; en hielo, azul frío que se posa en vez de subir.
        Color hotColor = ice ? new(0.45f, 0.6f, 0.75f) : new(0.85f, 0.32f, 0.05f);
        Color emberColor = ice ? new(0.2f, 0.35f, 0.6f) : new(0.55f, 0.1f, 0.02f);
        // Hot, ember and cool colours are the three stops of both ramps, and the last stop is
        // fully transparent. The flames get six particles per tile and the embers four, both
        // before density.
        Color coolColor = ice ? new(0.1f, 0.2f, 0.45f, 0) : new(0.2f, 0.02f, 0, 0);

        // Una lengua de llamas encima de cada mosaico.
        var flames = Particles(N(tiles.Count * 6), 0.7f, Dot(0.6f),
            new ParticleProcessMaterial
            {
                EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Points,
                EmissionPointTexture = spawn,
                EmissionPointCount = tiles.Count,
                Direction = Vector3.Up,
                Spread = 35,
                InitialVelocityMin = 0.6f,
                InitialVelocityMax = 2.2f,
                Gravity = new Vector3(0, ice ? -0.3f : 2.2f, 0),
                DampingMin = 1, DampingMax = 2,
                ScaleMin = 0.6f, ScaleMax = 1.3f,
                HueVariationMin = -0.03f, HueVariationMax = 0.03f,
                ColorRamp = Ramp(hotColor, emberColor, coolColor),
                ScaleCurve = Fade(),
            }, 0.7f);
        // Rescoldos: manchitas estiradas que bailan por encima de cada lengua.
        var embers = Particles(N(tiles.Count * 4), 0.5f, Streak(0.045f, 0.32f),
            new ParticleProcessMaterial
            {
                EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Points,
                EmissionPointTexture = spawn,
                EmissionPointCount = tiles.Count,
                Direction = Vector3.Up,
                Spread = 15,
                InitialVelocityMin = 2,
                InitialVelocityMax = 4,
                ParticleFlagAlignY = true,
                Gravity = new Vector3(0, ice ? -2f : 1, 0), // fuego asciende; el hielo cae
                ScaleMin = 0.8f, ScaleMax = 1.4f,
                ColorRamp = Ramp(hotColor, emberColor, coolColor),
            }, 0.6f);

        // Caja de visibilidad que cubre toda la zona: con la fija por defecto
        // los mosaicos alejados del centro quedarían fuera y no se pintarían.
        float reach = 0;
        // reach is the largest distance from the centre to any tile; with the two tiles above it
        // is 1.
        foreach (var tile in tiles)
            reach = Mathf.Max(reach, (tile - center).Length());
        foreach (var fire in new[] { flames, embers })
        {
            // Pads the box by 1 on every side and makes it 5 tall starting 1 below. For reach 1 it
            // starts at (-2,-1,-2) with size (4,5,4), and it replaces the fixed box that Particles
            // set.
            fire.VisibilityAabb = new Aabb(
                new Vector3(-reach - 1, -1, -reach - 1),
                new Vector3(reach * 2 + 2, 5, reach * 2 + 2));
            root.AddChild(fire);
        }

        // The light range grows with the area as 3 + 1.5 × reach, which gives 4.5 for the example.
        if (Lights)
            Light(root, color, 2.5f, 3 + reach * 1.5f, 0.55f, 1);
    }

    /// <summary>Escarcha que revienta en cristales.</summary>
    public static void IceShatter(Node parent, Vector3 at)
    {
        Color ice = new(0.6f, 0.88f, 1.0f);
        Node3D root = Holder(parent, at, 1.2f);

        // The flash is 1.0 in size, lasts 0.15 s, and sits right at the burst point.
        Flash(root, Vector3.Zero, ice, 1.0f, 0.15f);

        // Cristales que saltan y caen.
        var process = new ParticleProcessMaterial
        {
            Direction = Vector3.Up,
            Spread = 100,
            InitialVelocityMin = 2.0f,
            InitialVelocityMax = 4.5f,
            Gravity = new Vector3(0, -9, 0),
            ParticleFlagAlignY = true,
            ColorRamp = Ramp(Colors.White, ice, ice with { A = 0 }),
        };
        // The streaks are thinner and shorter (0.035 × 0.18) than the default sparks used by Hit.
        root.AddChild(Particles(N(20), 0.6f, Streak(0.035f, 0.18f), process));

        // Escarcha que flota alrededor, más un anillo en el suelo.
        root.AddChild(Particles(N(18), 1.0f, Dot(0.08f), new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.35f,
            Spread = 180,
            InitialVelocityMin = 0.2f,
            InitialVelocityMax = 0.6f,
            Gravity = new Vector3(0, -0.3f, 0),
            ColorRamp = Ramp(Colors.White, ice, ice with { A = 0 }),
        }, 0.8f));

        // The ring gets its own holder one unit below the burst point, so it lies under an effect
        // that hangs in the air. Because global is false this inner holder gets no timer and is
        // freed together with root.
        Ring(Holder(root, Vector3.Down * 1.0f, 1.0f, global: false), ice, 1.6f, 0.5f);
        Light(root, ice, 2.5f, 4.5f, 0.35f);
    }

    /// <summary>Dibuja una vez cada efecto bajo tierra, cerca de un nodo, para
    /// que la GPU compile sus shaders antes de que hagan falta y no haya
    /// tirones después.</summary>
    public static void Warm(Node3D near)
    {
        // Does nothing unless near is a live node inside the tree with a parent, because every
        // effect below needs that parent.
        if (!GodotObject.IsInstanceValid(near) || !near.IsInsideTree() || near.GetParent() is not { } parent)
            return;
        // Bajo tierra, donde nadie lo ve mientras se dibuja.
        Vector3 under = near.Position + Vector3.Down * 6f;
        // Each call builds its pieces in the parent's space six units below near, and each
        // holder's timer frees them the same way as any other effect.
        Hit(parent, under, heavy: true);
        Heal(parent, under);
        Whirl(parent, under);
        LevelUp(parent, under);
        Death(parent, under);
        Burst(parent, under, Colors.White);
        FireBlast(parent, under);
        IceShatter(parent, under);
        Projectile.Warm(parent, under);
    }
    #endregion

    #region Utilería común
    /// <summary>
    /// Creates the node that all of one effect's pieces hang under, placed at 'at' in the parent's
    /// space. With global true, a timer frees it seconds + 0.2 later and takes every child with it.
    /// The timer comes from root.GetTree() after AddChild, so the parent must already be in the
    /// tree.
    /// </summary>
    static Node3D Holder(Node parent, Vector3 at, float seconds, bool global = true)
    {
        var root = new Node3D { Name = "Vfx", Position = at };
        parent.AddChild(root);
        if (global)
            root.GetTree().CreateTimer(seconds + 0.2).Timeout += () =>
            {
                // The validity check covers a holder that was already freed along with its parent
                // before the timer fired.
                if (GodotObject.IsInstanceValid(root))
                    root.QueueFree();
            };
        return root;
    }

    /// <summary>Crea un emisor de partículas ya encendido.</summary>
    internal static GpuParticles3D Particles(int amount, float lifetime, Mesh mesh,
        ParticleProcessMaterial process, float explosiveness = 1.0f, bool oneShot = true,
        Vector3? at = null)
    {
        // Emitting is true from creation. LocalCoords false leaves live particles where they were
        // emitted even if the emitter moves, as the haste wind does with its creature. The fixed
        // box is 8 × 8 × 8, from (-4,-2,-4) around the emitter.
        return new GpuParticles3D
        {
            Amount = amount,
            Lifetime = lifetime,
            OneShot = oneShot,
            Explosiveness = oneShot ? explosiveness : 0, // Contínuo no explota.
            Emitting = true,
            LocalCoords = false, // Los rastros se quedan donde se dejaron.
            ProcessMaterial = process,
            DrawPass1 = mesh,
            Position = at ?? Vector3.Zero,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // Caja fija: los materiales no recalculan la suya al moverse aparte
            // y a veces las cortaban por creerlas fuera de cámara.
            VisibilityAabb = new Aabb(new Vector3(-4, -2, -4), new Vector3(8, 8, 8)),
        };
    }

    /// <summary>
    /// Ends an emitter in two steps. After 'seconds' it stops emitting, then it waits its lifetime
    /// plus 0.1 s so the particles already out can finish before QueueFree. Each step checks
    /// validity because the emitter may have been freed in between.
    /// </summary>
    internal static void Stop(GpuParticles3D p, double seconds = 0)
    {
        // The emitter must be in the tree here, since the timer comes from its tree.
        p.GetTree().CreateTimer(seconds).Timeout += () =>
        {
            if (!GodotObject.IsInstanceValid(p))
                return;
            p.Emitting = false;
            p.GetTree().CreateTimer(p.Lifetime + 0.1).Timeout += () =>
            {
                if (GodotObject.IsInstanceValid(p))
                    p.QueueFree();
            };
        };
    }

    static void Flash(Node3D root, Vector3 at, Color color, float size, float seconds)
    {
        // Each flash gets a fresh QuadMesh but shares FlashMaterial, and its colour and timing
        // live in instance parameters. It starts at 40% of its final size.
        var mesh = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = Vector2.One, Material = FlashMaterial },
            Position = at,
            Scale = Vector3.One * size * 0.4f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        mesh.SetInstanceShaderParameter("tint", color);
        root.AddChild(mesh);
        // SetParallel runs the scale step and the progress step together rather than one after the
        // other. The scale grows with a cubic ease-out, and the shader fades the flash from
        // progress 0.2 onward.
        Tween tween = mesh.CreateTween().SetParallel(true);
        tween.TweenProperty(mesh, "scale", Vector3.One * size, seconds)
            .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        tween.TweenMethod(Callable.From<float>(v => mesh.SetInstanceShaderParameter("progress", v)), 0f, 1f, seconds);
    }

    static void Light(Node3D root, Color color, float energy, float range, float seconds, float height = 0)
    {
        if (!Lights)
            return; // A baja calidad no la encendemos.
        // height lifts the light above the holder origin. The tween then drops its energy to 0
        // with an ease-in, so it stays bright at first and falls off late.
        var light = new OmniLight3D
        {
            LightColor = color,
            LightEnergy = energy,
            OmniRange = range,
            Position = Vector3.Up * height,
            LightSpecular = 0.3f,
        };
        root.AddChild(light);
        light.CreateTween().TweenProperty(light, "light_energy", 0.0f, seconds).SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Quad);
    }

    /// <summary>Cortina cilíndrica que sube desde el suelo y se desvanece.</summary>
    static void Pillar(Node3D root, Color color, float radius, float height, float seconds)
    {
        // The cylinder moves up by half its height so its base rests on the holder origin. It has
        // no caps, so only the side wall draws, and its top radius is 80% of the bottom.
        var pillar = new MeshInstance3D
        {
            Mesh = new CylinderMesh
            {
                TopRadius = radius * 0.8f,
                BottomRadius = radius,
                Height = height,
                RadialSegments = 24,
                Rings = 1,
                CapTop = false, CapBottom = false,
                Material = PillarMaterial,
            },
            Position = Vector3.Up * (height * 0.5f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        pillar.SetInstanceShaderParameter("tint", color);
        root.AddChild(pillar);
        // Progress runs from 0 to 1 over 'seconds'. The pillar shader fades in during the first
        // 12% and fades out from 45% to the end.
        pillar.CreateTween().TweenMethod(Callable.From<float>(v => pillar.SetInstanceShaderParameter("progress", v)), 0f, 1f, seconds);
    }

    static void Ring(Node3D root, Color color, float size, float seconds)
    {
        MeshInstance3D ring = Quad(RingMaterial, size, color, seconds);
        // The ring sits 0.06 above the holder origin, just over ground level.
        ring.Position = Vector3.Up * 0.06f; // A ras de suelo.
        root.AddChild(ring);
    }

    /// <summary>
    /// Builds a flat PlaneMesh in the XZ plane, size × size, with a shared shader material.
    /// </summary>
    static MeshInstance3D Quad(Material material, float size, Color color, float seconds)
    {
        var mesh = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = Vector2.One * size, Material = material },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        mesh.SetInstanceShaderParameter("tint", color);
        // Progress starts at 0, before the tween exists.
        mesh.SetInstanceShaderParameter("progress", 0f);
        // The tween starts only when the mesh enters the tree, so the timing counts from when the
        // caller adds it, which may come after positioning it.
        mesh.TreeEntered += () => mesh.CreateTween()
            .TweenMethod(Callable.From<float>(v => mesh.SetInstanceShaderParameter("progress", v)), 0f, 1f, seconds);
        return mesh;
    }

    /// <summary>
    /// Dust is emitted on a ring between 0.6 × radius and radius, 0.1 above the origin. Radial
    /// velocity throws it outward, and Grow enlarges each alpha-blended puff as it fades.
    /// </summary>
    static GpuParticles3D Dust(int amount, float radius)
        => Particles(amount, 0.9f, Smoke(0.6f), new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = radius,
            EmissionRingInnerRadius = radius * 0.6f,
            EmissionRingHeight = 0.05f,
            Direction = Vector3.Up,
            Spread = 50,
            InitialVelocityMin = 0.4f,
            InitialVelocityMax = 1.0f,
            RadialVelocityMin = 0.8f,
            RadialVelocityMax = 1.5f, // Se aleja del centro de golpe.
            Gravity = new Vector3(0, -0.5f, 0),
            DampingMin = 1, DampingMax = 2,
            AngleMin = 0, AngleMax = 360,
            ColorRamp = Ramp(new Color(0.55f, 0.48f, 0.38f, 0.4f), new Color(0.5f, 0.45f, 0.38f, 0.25f), new Color(0.5f, 0.45f, 0.4f, 0)),
            ScaleCurve = Grow(),
        }, 0.8f, at: Vector3.Up * 0.1f);

    /// <summary>Degradado de tres colores (nace, medio, muere), creado cada vez.</summary>
    internal static GradientTexture1D Ramp(Color a, Color b, Color c)
    {
        // A new Gradient starts with two points at offsets 0 and 1. The points are kept sorted by
        // offset, so recolouring them before adding the 0.3 stop keeps indices 0 and 1 on the
        // ends.
        var gradient = new Gradient();
        gradient.SetColor(0, a);
        gradient.SetColor(1, c);
        gradient.AddPoint(0.3f, b);
        // The 1D texture is 64 samples wide, and a new one is built on every call, unlike the
        // cached curves.
        return new GradientTexture1D { Gradient = gradient, Width = 64 };
    }

    internal static CurveTexture Fade()
    {
        // The curve gives a scale of 0.6 at birth, peaks at 1.0 at 15% of life with flat tangents,
        // and falls to 0 at death. Every emitter shares it, so a change to it affects all of them.
        if (_fade != null)
            return _fade;
        var curve = new Curve();
        curve.AddPoint(new Vector2(0.0f, 0.6f));
        curve.AddPoint(new Vector2(0.15f, 1.0f), 0, 0);
        curve.AddPoint(new Vector2(1.0f, 0.0f));
        return _fade = new CurveTexture { Curve = curve };
    }

    static CurveTexture Grow()
    {
        if (_grow != null)
            return _grow;
        // MaxValue is raised to 2 so the curve's range covers the 1.6 end point, since the default
        // range tops out at 1. Scale then grows linearly from 0.4 to 1.6 over a particle's life.
        var curve = new Curve { MaxValue = 2.0f };
        curve.AddPoint(new Vector2(0.0f, 0.4f));
        curve.AddPoint(new Vector2(1.0f, 1.6f));
        return _grow = new CurveTexture { Curve = curve };
    }

    /// <summary>Pastillita blanca de bordes suaves.</summary>
    static Texture2D Soft => _soft ??= new GradientTexture2D
    {
        Gradient = SoftGradient(),
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f),
        FillTo = new Vector2(0.5f, 0.0f),
        Width = 64,
        Height = 64,
    };

    static Gradient SoftGradient()
    {
        // Soft draws this gradient radially from the texture centre to the top edge. The result is
        // white at the centre, 45% alpha at 40% of the radius, and transparent at the edge.
        var gradient = new Gradient();
        gradient.SetColor(0, Colors.White);
        gradient.SetColor(1, new Color(1, 1, 1, 0));
        gradient.AddPoint(0.4f, new Color(1, 1, 1, 0.45f));
        return gradient;
    }

    /// <summary>
    /// Additive blending brightens whatever lies behind. Vertex colour carries each particle's ramp
    /// colour, and the particle billboard turns every dot to face the camera.
    /// </summary>
    static StandardMaterial3D AddMaterial => _add ??= new StandardMaterial3D
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        VertexColorUseAsAlbedo = true,
        AlbedoTexture = Soft,
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles, // Mira a la cámara.
        DisableReceiveShadows = true,
    };

    /// <summary>
    /// Same additive look, but with no billboard, so streak meshes keep their velocity alignment.
    /// Culling is disabled so both faces of each plane draw.
    /// </summary>
    static StandardMaterial3D LineMaterial => _addLine ??= new StandardMaterial3D
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        VertexColorUseAsAlbedo = true,
        AlbedoTexture = Soft,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        DisableReceiveShadows = true,
    };

    /// <summary>
    /// Uses ordinary alpha blending instead of additive, so dark smoke can dim the scene instead of
    /// lighting it.
    /// </summary>
    static StandardMaterial3D SmokeMaterial => _smoke ??= new StandardMaterial3D
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        VertexColorUseAsAlbedo = true,
        AlbedoTexture = Soft,
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
        DisableReceiveShadows = true,
    };

    internal static QuadMesh Dot(float size)
    {
        // The first call for a size builds and stores the quad, and later calls with the same size
        // return that mesh.
        if (!Dots.TryGetValue(size, out QuadMesh mesh))
            Dots[size] = mesh = new QuadMesh { Size = Vector2.One * size, Material = AddMaterial };
        return mesh;
    }

    /// <summary>Humo: mismo borde suave, pero con mezcla normal en vez de aditiva.</summary>
    static QuadMesh Smoke(float size)
    {
        if (!Smokes.TryGetValue(size, out QuadMesh mesh))
            Smokes[size] = mesh = new QuadMesh { Size = Vector2.One * size, Material = SmokeMaterial };
        return mesh;
    }

    /// <summary>Destello estirado hecho de dos planos cruzados con la textura
    /// suave: así las chispas no tienen los cantos serrados de un cuadrado
    /// aunque vayan rotadas hacia su velocidad.</summary>
    internal static ArrayMesh Streak(float width = 0.045f, float length = 0.32f)
    {
        // Returns the cached mesh when this exact (width, length) pair has been built before.
        if (Streaks.TryGetValue((width, length), out ArrayMesh mesh))
            return mesh;

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // hw and hl are half sizes, so each plane spans ±hw across and ±hl along Y around the
        // origin. With the defaults that is ±0.0225 by ±0.16.
        float hw = width * 0.5f, hl = length * 0.5f;
        // Builds two planes, one spanning X and one spanning Z, crossed along the Y axis, so the
        // streak keeps its width when seen from around that axis.
        foreach (Vector3 side in new[] { Vector3.Right, Vector3.Back })
        {
            Vector3 bl = -side * hw + Vector3.Down * hl, br = side * hw + Vector3.Down * hl;
            Vector3 tr = side * hw + Vector3.Up * hl, tl = -side * hw + Vector3.Up * hl;
            // Each plane is two triangles, bl-br-tr and bl-tr-tl, with UVs covering the whole Soft
            // texture so every edge fades out.
            st.SetUV(new Vector2(0, 1)); st.AddVertex(bl);
            st.SetUV(new Vector2(1, 1)); st.AddVertex(br);
            st.SetUV(new Vector2(1, 0)); st.AddVertex(tr);
            st.SetUV(new Vector2(0, 1)); st.AddVertex(bl);
            st.SetUV(new Vector2(1, 0)); st.AddVertex(tr);
            st.SetUV(new Vector2(0, 0)); st.AddVertex(tl);
        }
        // Commit makes one surface holding both planes, which is why the material is set on
        // surface 0.
        ArrayMesh built = st.Commit();
        built.SurfaceSetMaterial(0, LineMaterial);
        return Streaks[(width, length)] = built;
    }

    // Cabecera común: la progresión del efecto (0→1) y el tinte van en
    // parámetros de instancia, así un mismo material sirve para todas las copias.
    const string Common = @"
render_mode unshaded, blend_add, cull_disabled, depth_draw_never, shadows_disabled;
instance uniform float progress = 0.0;
instance uniform vec4 tint : source_color = vec4(1.0);
float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }
float noise(vec2 p) {
    vec2 i = floor(p), f = fract(p);
    vec2 u = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash(i), hash(i + vec2(1, 0)), u.x), mix(hash(i + vec2(0, 1)), hash(i + vec2(1, 1)), u.x), u.y);
}
";

    /// <summary>Cortina de rachas que suben por un cilindro.</summary>
    const string PillarCode = "shader_type spatial;" + Common + @"
void fragment() {
    float h = 1.0 - UV.y;
    float n = noise(vec2(UV.x * 10.0, h * 2.5 - TIME * 2.2)) * 0.6 + noise(vec2(UV.x * 23.0, h * 5.0 - TIME * 3.7)) * 0.4;
    float streaks = smoothstep(0.35, 0.85, n);
    float vert = smoothstep(0.0, 0.1, h) * (1.0 - smoothstep(0.3, 1.0, h));
    float rim = 1.0 - abs(dot(NORMAL, VIEW));
    float life = smoothstep(0.0, 0.12, progress) * (1.0 - smoothstep(0.45, 1.0, progress));
    float a = (0.08 + streaks * 0.7) * vert * (0.25 + rim * 0.6) * life * tint.a;
    ALBEDO = mix(tint.rgb, vec3(1.0), streaks * 0.25);
    ALPHA = clamp(a, 0.0, 1.0);
}";

    /// <summary>Anillo que se abre y se desvanece.</summary>
    const string RingCode = "shader_type spatial;" + Common + @"
void fragment() {
    vec2 d = UV - 0.5;
    float r = length(d) * 2.0;
    float ease = 1.0 - pow(1.0 - progress, 3.0);
    float radius = mix(0.1, 0.95, ease);
    float w = mix(0.16, 0.04, progress);
    float ring = exp(-pow((r - radius) / w, 2.0));
    float inner = (1.0 - smoothstep(0.0, radius, r)) * 0.25;
    float a = (ring + inner) * (1.0 - progress) * tint.a;
    ALBEDO = mix(tint.rgb, vec3(1.0), ring * 0.4) * 1.5;
    ALPHA = clamp(a, 0.0, 1.0);
}";

    /// <summary>Cuchillada: arco brillante seguido de una estela que se apaga.</summary>
    const string SlashCode = "shader_type spatial;" + Common + @"
void fragment() {
    vec2 d = UV - 0.5;
    float r = length(d) * 2.0;
    float ang = fract(atan(d.y, d.x) / 6.2831853 + 0.5);
    float head = 1.0 - pow(1.0 - progress, 2.0);
    float behind = fract(head - ang);
    float trail = exp(-behind * 5.0) * step(behind, head + 0.02);
    float band = smoothstep(0.55, 0.7, r) * (1.0 - smoothstep(0.92, 1.0, r));
    float edge = exp(-pow((r - 0.86) / 0.05, 2.0));
    float n = noise(vec2(ang * 40.0, r * 6.0 - TIME * 4.0));
    float a = trail * (band * (0.45 + n * 0.5) + edge * 0.9) * (1.0 - smoothstep(0.7, 1.0, progress)) * tint.a;
    ALBEDO = mix(tint.rgb, vec3(1.0), trail * edge) * 1.6;
    ALPHA = clamp(a, 0.0, 1.0);
}";

    /// <summary>Destello redondo que siempre mira a la cámara (billboard propio).</summary>
    const string FlashCode = @"shader_type spatial;
render_mode unshaded, blend_add, cull_disabled, depth_draw_never, shadows_disabled;
instance uniform float progress = 0.0;
instance uniform vec4 tint : source_color = vec4(1.0);
void vertex() {
    // Siempre de cara a la cámara.
    MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0], INV_VIEW_MATRIX[1], INV_VIEW_MATRIX[2], MODEL_MATRIX[3]);
    MODELVIEW_MATRIX = MODELVIEW_MATRIX * mat4(vec4(length(MODEL_MATRIX[0].xyz), 0, 0, 0), vec4(0, length(MODEL_MATRIX[1].xyz), 0, 0), vec4(0, 0, length(MODEL_MATRIX[2].xyz), 0), vec4(0, 0, 0, 1));
}
void fragment() {
    float r = length(UV - 0.5) * 2.0;
    float core = exp(-r * r * 9.0);
    float glow = exp(-r * r * 2.5) * 0.5;
    float a = (core + glow) * (1.0 - smoothstep(0.2, 1.0, progress)) * tint.a;
    ALBEDO = mix(tint.rgb, vec3(1.0), core) * 1.5;
    ALPHA = clamp(a, 0.0, 1.0);
}";

    /// <summary>
    /// These materials are built on first use and then shared. Instances differ only through the
    /// tint and progress instance uniforms. Tint alpha multiplies the opacity, and progress is
    /// effect time from 0 to 1. The pillar, ring and slash shaders share a header with a smooth
    /// value noise, which blends hashed lattice values with a smoothstep-shaped weight.
    /// </summary>
    static ShaderMaterial _pillar, _ring, _slash, _flash;
    /// <summary>
    /// The pillar shader scrolls two noise layers upward over time into bright streaks. It fades
    /// them in over the bottom 10% of the wall and out between 30% and the top. It brightens edges
    /// seen at a glancing angle, and at progress 0.5 its life factor is about 0.98.
    /// </summary>
    static ShaderMaterial PillarMaterial => _pillar ??= new ShaderMaterial { Shader = new Shader { Code = PillarCode } };
    /// <summary>
    /// The ring's radius eases cubically from 0.1 to 0.95 while its width shrinks from 0.16 to
    /// 0.04, and a Gaussian band draws it. At progress 0.5 the radius is about 0.84 and the width
    /// 0.1. The (1 − progress) factor then halves the opacity, and a faint inner fill covers the
    /// disc.
    /// </summary>
    static ShaderMaterial RingMaterial => _ring ??= new ShaderMaterial { Shader = new Shader { Code = RingCode } };
    /// <summary>
    /// The slash measures the angle around the centre from 0 to 1, and the head advances with a
    /// quadratic ease-out. Pixels behind the head fade as exp(−5 × distance), and the step hides
    /// anything the head has not reached. The band spans radii 0.55 to 1 with a bright edge at
    /// 0.86, and everything fades out from progress 0.7.
    /// </summary>
    static ShaderMaterial SlashMaterial => _slash ??= new ShaderMaterial { Shader = new Shader { Code = SlashCode } };
    /// <summary>
    /// The flash's vertex stage rebuilds the model-view matrix from the camera's axes and the
    /// model's position, then reapplies the model's scale. The quad therefore always faces the
    /// camera while the scale tween still resizes it. Its fragment stage sums a tight core and a
    /// wider glow, and fades them from progress 0.2 to 1.
    /// </summary>
    internal static ShaderMaterial FlashMaterial => _flash ??= new ShaderMaterial { Shader = new Shader { Code = FlashCode } };
    #endregion
}
