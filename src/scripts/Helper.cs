using System;
using System.Linq;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo;

/// <summary>Companion module: a magic little helper hired with 60 gold who joins you for 8 minutes.</summary>
/// <remarks>You may only have one at a time. Ask them to «heal», «light» or «attack» — or use the buttons
/// next to the chat. Requires a local session: helpers aren't supported on a server world yet.</remarks>
public partial class Helper : Creature
{
    /// <summary>The companion hired in this session, if any.</summary>
    public static Helper? Current { get; private set; }

    public static event Action? Changed;

    public Player Owner { get; private set; } = null!;

    double _until, _healReady, _lightReady;
    bool _warned, _leaving;

    /// <summary>
    /// Seconds since the engine started, from a real-time clock, so cooldowns and the hire time
    /// keep running while the game is paused.
    /// </summary>
    static double Now => Time.GetTicksMsec() / 1000.0;
    public double SecondsLeft => Math.Max(0, _until - Now);

    public override bool IsHostile => false;

    public static bool Hire(Player owner)
    {
        // Current can still point at a freed node, so the check also asks Godot whether it is
        // valid.
        if (Current != null && GodotObject.IsInstanceValid(Current)) { GameLog.Post("Eco ya está contigo.", GameLog.Warning); return false; }
        if (owner.Online) { GameLog.Post("Conectado a un servidor, Eco llegará muy pronto. De momento, juega sin conexión.", GameLog.Warning); return false; }
        if (owner.Gold < 60) { GameLog.Post($"Contratar a Eco cuesta {60} de oro.", GameLog.Warning); return false; }

        owner.Gold -= 60;
        owner.SaveGame();

        // 480 seconds is the 8-minute hire. At Now = 100 the helper leaves at Now = 580.
        var helper = new Helper { Owner = owner, _until = Now + 480 };
        helper.ModelPath = PlayerLooks.ModelFor(1, 0);
        helper.AnimationDonor = "res://assets/characters/tripo/hero_knight.glb";
        helper.ModelScale = PlayerLooks.ScaleFor(1, 0);
        helper.HeadHeight = PlayerLooks.HeadFor(1, 0);
        helper.UseTripoAnimations();
        helper.DisplayName = "Eco, tu ayudante";
        helper.SkillValue = 18;
        helper.AttackValue = 8;
        helper.Speed = owner.Speed;
        helper.Spawn(owner.World, owner.World.FreeNear(owner.Tile, owner.Floor), owner.Floor);
        owner.World.AddChild(helper);
        Current = helper;
        Changed?.Invoke();
        return true;
    }

    public override void _Ready()
    {
        base._Ready();
        Pushable = false;
        AddToGroup("helper");
        // Light magical blue tunic, easy to spot versus the owner's look.
        ApplyOutfit(Look.Pack(Look.Nearest(0.95f, 0.95f, 0.95f), Look.Nearest(0.25f, 0.75f, 0.9f), Look.Nearest(0.9f, 0.9f, 0.92f), Look.Nearest(0.85f, 0.7f, 0.3f)));
        Spoke += OnSpoke;
        Arrive();
        Say("¡Hola! Soy Eco, tu ayudante. Vengo a protegerte durante 8 minutos. Escribe «luz», «curar» o «atacar», o usa los botones.");
    }

    public override void _ExitTree()
    {
        Spoke -= OnSpoke;
        // Only clear Current when it points at this instance, so freeing an older helper never
        // wipes a newer hire.
        if (Current == this) { Current = null; Changed?.Invoke(); }
        base._ExitTree();
    }

    // Helpers can't be hurt; they're only here to be nice.
    public override void TakeDamage(int amount, Creature? from) { }

    void OnSpoke(Creature who, string text)
    {
        // Only the owner's chat counts, and orders are ignored during the farewell.
        if (who != Owner || _leaving) return;
        var order = Helpers.Parse(text);
        if (order != Helpers.Order.None) Command(order);
    }

    public void Command(Helpers.Order order)
    {
        double now = Now;
        switch (order)
        {
            case Helpers.Order.Light:
                if (now < _lightReady) { Say(Helpers.Wait(_lightReady - now)); break; }
                CastLight();
                Say("¡Luz!");
                break;
            case Helpers.Order.Heal:
                if (now < _healReady) { Say(Helpers.Wait(_healReady - now)); break; }
                // A heal at full health is refused without starting the cooldown.
                if (Owner.Health >= Owner.MaxHealth) { Say("Estás entero, no te hace falta."); break; }
                CastHeal();
                Say("¡Te curo!");
                break;
            case Helpers.Order.Attack:
                var target = OrderedTarget();
                if (target != null) { Target = target; Say("¡Voy!"); }
                else Say("No veo a quién atacar. Marca un objetivo y te sigo.");
                break;
            case Helpers.Order.Follow:
                Target = null;
                Say("Te sigo.");
                break;
        }
    }

    // ------ the day-to-day bit of being a helper
    public override void _Process(double delta)
    {
        base._Process(delta);
        // The helper has no purpose without its owner, so it removes itself.
        if (Owner == null || !GodotObject.IsInstanceValid(Owner)) { QueueFree(); return; }
        // During the 2.5-second farewell the helper stops moving and casting.
        if (_leaving) return;

        double now = Now;
        if (now >= _until) { Leave(); return; }
        // The warning fires once, the first frame with 60 seconds or less left.
        if (!_warned && _until - now <= 60) { _warned = true; Say("Me queda un minuto contigo. ¡Aprovéchalo!"); }

        Speed = Owner.Speed;
        // Returning here keeps the helper from teleporting or fighting while the owner is dead.
        if (Owner.IsDead) { Target = null; return; }   // nothing to protect until she's up and about again
        // Stairs are never walked, so a floor change or a gap over 10 steps is closed by
        // teleporting.
        if (Owner.Floor != Floor || Steps(Tile, Owner.Tile) > 10) { Arrive(); return; }

        // Pick up a fight that's come your way.
        if (Target == null) Target = Attacker();

        // Below 35% health, e.g. under 35 of 100, it heals unasked, sharing the ordered heal's
        // cooldown.
        if (now >= _healReady && Owner.Health < Owner.MaxHealth * 0.35) { CastHeal(); Say("¡Aguanta!"); }
        if (now >= _lightReady && !Owner.HasOrb && IsDark()) CastLight();

        // Wait for the current move to end before choosing another step.
        if (IsMoving) return;
        if (Target != null)
        {
            // Targets more than 7 steps from the owner are dropped.
            if (Steps(Target.Tile, Owner.Tile) > 7) { Target = null; return; }   // don't lure monsters too far off
            if (!IsAdjacent(Target)) StepToward(Target.Tile);
        }
        else if (Steps(Tile, Owner.Tile) > 2) StepToward(Owner.Tile);
    }

    /// <summary>
    /// Diagonal moves count as one step: from (0,0) to (3,-5) is 5.
    /// </summary>
    static int Steps(Vector2I a, Vector2I b) => Mathf.Max(Mathf.Abs(a.X - b.X), Mathf.Abs(a.Y - b.Y));

    /// <summary>A monster that's had a go at you recently and is within reach.</summary>
    Creature? Attacker() => Creature.All.OfType<Monster>()
        .Where(m => !m.IsDead && m.Floor == Owner.Floor && m.Target == Owner && Steps(m.Tile, Owner.Tile) <= 6)
        .OrderBy(m => Steps(m.Tile, Owner.Tile)).FirstOrDefault();

    /// <summary>What to hit when you say «attack»: your current target, or else the nearest monster.</summary>
    Creature? OrderedTarget()
    {
        if (Owner.Target is Monster t && !t.IsDead && t.Floor == Owner.Floor) return t;
        return Creature.All.OfType<Monster>()
            .Where(m => !m.IsDead && m.IsHostile && m.Floor == Owner.Floor && Steps(m.Tile, Owner.Tile) <= 5)
            .OrderBy(m => Steps(m.Tile, Owner.Tile)).FirstOrDefault();
    }

    bool IsDark()
    {
        // Negative floors always count as dark.
        if (Owner.Floor < 0) return true;
        float t = World.TimeOfDay;
        return t < 0.23f || t > 0.80f;
    }

    void StepToward(Vector2I to)
    {
        // Take the first step that doesn't cross stairs (a helper isn't one for the big journeys).
        int? direction = World.Map.NextStep(Tile.X, Tile.Y, to.X, to.Y,
            (x, y) => World.Map.StairsTarget(x, y, Floor) == null, 16, Floor);
        // With no usable step the helper simply stays put this frame.
        if (direction is not int d) return;
        Vector2I next = Tile + DirectionVector((Direction)d);
        FaceTowards(next);
        MoveTo(next);
    }

    void CastHeal()
    {
        // The cooldown starts before the heal, so a repeat order in the same frame waits.
        _healReady = Now + 12;
        FaceTowards(Owner.Tile);
        PlayOneShot("cast_a_spell", false);
        Owner.Heal(Helpers.HealAmount(Owner.MaxHealth));
        if (GetParent() is Node3D parent) Vfx.Heal(parent, Owner.Position);
    }

    void CastLight()
    {
        _lightReady = Now + 20;
        FaceTowards(Owner.Tile);
        PlayOneShot("cast_a_spell", false);
        Owner.SetLight(true);
        if (GetParent() is Node3D parent) SpellEffect.Spawn(parent, Owner.Position, new Color(1f, 0.9f, 0.55f, 1f), 1.8f);
    }

    /// <summary>Puts them back at your side (also after stairs or a fight done elsewhere).</summary>
    void Arrive()
    {
        Target = null;
        Teleport(World.FreeNear(Owner.Tile, Owner.Floor), Owner.Floor);
        if (GetParent() is Node3D parent) SpellEffect.Spawn(parent, Position, new Color(0.45f, 0.85f, 1f, 1f), 1.2f);
    }

    void Leave()
    {
        _leaving = true;
        Target = null;
        Say("Se acabó mi tiempo. ¡Suerte ahí fuera! Si me necesitas, ya sabes dónde encontrarme.");
        // processAlways lets the farewell timer run even while the tree is paused.
        GetTree().CreateTimer(2.5, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
        {
            // The helper may already have been freed by then, for example when its owner vanished.
            if (!GodotObject.IsInstanceValid(this)) return;
            if (GetParent() is Node3D parent) SpellEffect.Spawn(parent, Position, new Color(0.45f, 0.85f, 1f, 1f), 1.2f);
            QueueFree();
        };
    }
}
