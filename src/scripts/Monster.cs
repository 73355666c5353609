/*
 * Runs a locally simulated monster each frame. _Process first counts down a two-second spell timer
 * while the monster has a live player target and its bestiary kind has spells. It then splits into
 * dummy, passive or hostile behaviour. A hostile monster takes the first "player" group node it
 * can see and either chases it with StepTowards or, if it is a ranged kind with a clear shot
 * within 3 tiles, holds its ground. CastLocal checks each spell's geometry, and Burn applies the
 * damage after a short delay. Die rewards the killer and starts the timers that revive the monster
 * at or near the tile it started on.
 */
using Godot;
using System;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;

namespace JuegoMmo;

// Local creature: wanders near its home until a player comes into sight; then
// charges and fights. Once it has been adjacent to its prey for a while, its
// step factor changes until contact is lost again.
public partial class Monster : Creature
{
    /// <summary>
    /// Half-width of the square around _home that Wander may step into.
    /// </summary>
    [Export] public int WanderRadius = 4;
    /// <summary>
    /// Half-width of the square InSight checks; it grows by 3 for the creature already targeted.
    /// </summary>
    [Export] public int SightRange = 5;
    [Export] public int Experience = 20;
    [Export] public int MaxGold = 10;

    // Seconds a slain monster stays gone before it stands up whole again.
    [Export] public double RespawnSeconds = 20;

    // Chance a slay leaves a healing potion in its place.
    [Export] public float PotionChance = 0.1f;

    // The bestiary kind ("goblin", "rat", ...).
    public string Kind = "";
    public bool Passive;

    /// <summary>
    /// A dummy never picks a target. A blow can never take its last point of health, and it heals
    /// fully after 3 seconds without hits.
    /// </summary>
    public bool Dummy;

    /// <summary>
    /// Time of the last hit on a dummy, in seconds of engine ticks, so it can be compared with the
    /// check in _Process.
    /// </summary>
    private double _lastHit;

    public override bool IsHostile => true;
    private Vector2I _home;
    private double _wait;
    // How long the prey has stayed adjacent (capped at 2).
    private int _near;
    /// <summary>
    /// Goes to 3 only when _near has reached its cap of 2. One finished step without adjacency
    /// brings _near to 1 and the factor back to 1.
    /// </summary>
    protected override float StepFactor => _near >= 2 ? 3 : 1;

    protected override void OnStepFinished()
    {
        base.OnStepFinished();
        // Counts down once per finished step that ends away from the target, while _Process counts
        // up once per tick spent adjacent and idle.
        if (_near > 0 && (Target == null || !IsAdjacent(Target))) _near--;
    }
    /// <summary>
    /// Starts at 2, so the first spell roll comes two seconds of qualifying time after a live
    /// player target appears; it does not count down otherwise.
    /// </summary>
    private double _spellTimer = 2;
    // The bestiary entry for this kind, or null.
    private MonsterType Type =>
        Rules.Monsters.TryGetValue(Kind, out MonsterType t) ? t : null;

    /// <summary>
    /// Adjacent targets can always be hit. Otherwise only a ranged kind can hit, on the same floor
    /// and with a line of fire within its range. An unknown Kind gives a null Type and so melee
    /// only.
    /// </summary>
    protected override bool CanHit(Creature t)
    {
        if (IsAdjacent(t)) return true;
        MonsterType type = Type;
        return type != null && type.Ranged && t.Floor == Floor &&
            Combat.CanShoot(World.Map, Floor, Tile.X, Tile.Y,
                t.Tile.X, t.Tile.Y, type.Range);
    }
    protected override string ProjectileKind
    {
        get
        {
            MonsterType type = Type;
            // Empty for melee or unknown kinds.
            return type is { Ranged: true } ? type.Projectile : "";
        }
    }
    // Only the caster bestiary spells; a ranged bow simply shoots its arrow.
    protected override bool MagicCaster
    {
        get
        {
            MonsterType type = Type;
            return type is { Ranged: true, Projectile: not "arrow" };
        }
    }

    // A ranged kind attacks from a distance.
    protected override bool MagicAttack =>
        Target != null && !IsAdjacent(Target) && Type is { Ranged: true };
    /// <summary>
    /// Uses the same test as MagicAttack: a ranged kind out of melee contact rolls spell damage,
    /// and every other case uses the base roll.
    /// </summary>
    protected override int RollAttack()
    {
        MonsterType type = Type;
        return Target != null && !IsAdjacent(Target) && type is { Ranged: true }
            ? type.RollSpell(Rng) : base.RollAttack();
    }

    public override void _Ready()
    {
        base._Ready();
        // The tile at ready time becomes home for wandering and respawning.
        _home = Tile;
        StepDuration = 0.45f;
        // A random first pause keeps monsters spawned together from all moving on the same frame.
        _wait = GD.RandRange(0.5, 2.0);
    }

    // Every two seconds a spellcasting monster rolls each of its spells
    // against its player target.
    public override void _Process(double delta)
    {
        base._Process(delta);
        // Spell timing runs before the moving check, so casting continues while the monster steps.
        if (!IsDead && LocalCombat)
        {
            if (Target is Player prey && !prey.IsDead &&
                Type is { Spells.Length: > 0 } type)
            {
                _spellTimer -= delta;
                if (_spellTimer <= 0)
                {
                    _spellTimer = 2;
                    foreach (MonsterSpell spell in type.Spells)
                        if (Rng.NextDouble() < spell.Chance)
                            CastLocal(spell, prey);
                }
            }
        }
        if (IsDead || IsMoving) return;

        if (Dummy)
        {
            Target = null;
            // Both sides are in seconds since engine start, the same unit TakeDamage stores in
            // _lastHit.
            if (Health < MaxHealth &&
                Time.GetTicksMsec() / 1000.0 - _lastHit > 3.0)
                Health = MaxHealth;
            return;
        }

        // Only the first node in the group is ever considered as prey.
        Player node = GetTree().GetFirstNodeInGroup("player") as Player;
        if (Passive)
        {
            // A hurt passive creature flees from a player in sight.
            Target = null;
            // An unhurt passive creature just wanders, even with a player beside it.
            if (node != null && !node.IsDead && node.Floor == Floor &&
                Health < MaxHealth && InSight(node))
            {
                Flee(node);
                return;
            }
            Wander(delta);
            return;
        }

        if (node != null && !node.IsDead && !node.GodMode &&
            node.Floor == Floor && InSight(node))
        {
            Target = node;
            if (IsAdjacent(node))
                _near = Mathf.Min(2, _near + 1);
            Vector2I offset = node.Tile - Tile;
            // Uses Chebyshev distance. With an offset of (2, -3) the distance is 3, which is not
            // above 3, so a ranged kind with a shot stays put. At (4, 0) it closes in.
            if (Type is not { Ranged: true } || Mathf.Max(Mathf.Abs(offset.X),
                    Mathf.Abs(offset.Y)) > 3 || !CanHit(node))
                StepTowards(node);
            if (!IsMoving) PlayAnimation(AnimIdle, false);
        }
        else
        {
            Target = null;
            Wander(delta);
        }
    }

    // Local casts are plain hits: no resistances are applied here.
    private void CastLocal(MonsterSpell spell, Player prey)
    {
        WorldMap map = World.Map;
        switch (spell.Kind)
        {
            case "heal":
                if (Health < MaxHealth)
                {
                    Health = Mathf.Min(MaxHealth, Health + spell.Roll(Rng));
                    SpellVisuals.Play(this, MonsterSpells.Words(
                        spell, Tile.X, Tile.Y, 0), null);
                }
                break;
            case "wave":
            {
                int direction = MonsterSpells.Facing(Tile.X, Tile.Y,
                    prey.Tile.X, prey.Tile.Y);
                var tiles = MonsterSpells.Wave(map, Floor, Tile.X, Tile.Y,
                    direction);
                // A wave is skipped unless the target already stands in its area.
                if (!tiles.Contains((prey.Tile.X, prey.Tile.Y))) break;
                SpellVisuals.Play(this, MonsterSpells.Words(spell, Tile.X,
                    Tile.Y, direction), prey);
                Burn(prey, tiles, spell, 0.25);
                break;
            }
            case "missile":
                // The range is checked as Chebyshev distance before the line-of-fire test.
                if (Mathf.Max(Mathf.Abs(prey.Tile.X - Tile.X), Mathf.Abs(
                        prey.Tile.Y - Tile.Y)) > spell.Range ||
                    !Combat.CanShoot(map, Floor, Tile.X, Tile.Y,
                        prey.Tile.X, prey.Tile.Y, spell.Range)) break;
                SpellVisuals.Play(this, MonsterSpells.Words(
                    spell, prey.Tile.X, prey.Tile.Y, 0), prey);
                Burn(prey, new() { (prey.Tile.X, prey.Tile.Y) }, spell, 0.28);
                break;
            case "ball":
            {
                if (!Combat.CanShoot(map, Floor, Tile.X, Tile.Y,
                        prey.Tile.X, prey.Tile.Y, spell.Range)) break;
                var tiles = MonsterSpells.Ball(map, Floor, prey.Tile.X,
                    prey.Tile.Y);
                SpellVisuals.Play(this, MonsterSpells.Words(
                    spell, prey.Tile.X, prey.Tile.Y, 0), prey);
                Burn(prey, tiles, spell, 0.28);
                break;
            }
        }
    }

    private void Burn(Player prey, System.Collections.Generic.List<(int, int)>
        tiles, MonsterSpell spell, double after)
    {
        // Damage is rolled at cast time but applied later. The callback re-checks that the caster
        // is alive, the target is valid, alive and on the same floor, and still inside the area,
        // so stepping out dodges the spell.
        int damage = spell.Roll(Rng);
        GetTree().CreateTimer(after).Timeout += () =>
        {
            if (!IsDead && Godot.GodotObject.IsInstanceValid(prey) &&
                !prey.IsDead && prey.Floor == Floor &&
                tiles.Contains((prey.Tile.X, prey.Tile.Y)))
                prey.TakeDamage(damage, this, true);
        };
    }

    private void Flee(Creature from)
    {
        Direction? best = null;
        int bestGap = -1;
        // Picks the walkable neighbour with the largest Manhattan gap from the threat, and ties
        // keep the earlier direction. From (5,5) with the threat at (4,5), East gives a gap of 2
        // and wins. If every neighbour is blocked, the creature idles in place.
        foreach (Direction direction in new[]
            { Direction.North, Direction.East, Direction.South, Direction.West })
        {
            Vector2I to = Tile + DirectionVector(direction);
            if (!World.IsWalkable(to, Floor)) continue;
            int gap = Mathf.Abs(to.X - from.Tile.X) +
                Mathf.Abs(to.Y - from.Tile.Y);
            if (gap > bestGap) { best = direction; bestGap = gap; }
        }
        if (best.HasValue) TryStep(best.Value);
        else PlayAnimation(AnimIdle, false);
    }

    private bool InSight(Creature other)
    {
        Vector2I offset = other.Tile - Tile;
        // A monster that has seen its prey keeps on past the sight circle
        // until the chase wins free.
        int range = Target == other ? SightRange + 3 : SightRange;
        // The sight area is a square, not a circle. With SightRange 5, a new player at (5, 5) away
        // is seen, and a current target is kept out to 8.
        return Mathf.Abs(offset.X) <= range && Mathf.Abs(offset.Y) <= range;
    }

    private void Wander(double delta)
    {
        _wait -= delta;
        if (_wait > 0)
        {
            PlayAnimation(AnimIdle, false);
            return;
        }
        // Picks a random enum value from 0 to 3.
        var direction = (Direction)GD.RandRange(0, 3);
        Vector2I next = Tile + DirectionVector(direction);
        // A step that would leave the home square is dropped, but the wait below is still reset.
        if (Mathf.Abs(next.X - _home.X) <= WanderRadius &&
            Mathf.Abs(next.Y - _home.Y) <= WanderRadius)
            TryStep(direction);
        // 60% of the time the next wander attempt happens on the following frame; otherwise it
        // pauses 0.8 to 2.5 seconds.
        _wait = GD.Randf() < 0.6f ? 0 : GD.RandRange(0.8, 2.5);
    }

    public override void TakeDamage(int amount, Creature from)
    {
        if (Dummy)
        {
            // The scarecrow lives on: a blow never takes its last point, and
            // health comes back once the hits stop.
            _lastHit = Time.GetTicksMsec() / 1000.0;
            // With 5 health, a hit of 9 becomes 4 and leaves 1. At 1 health every hit becomes 0.
            amount = Mathf.Min(amount, Health - 1);
        }
        base.TakeDamage(amount, from);
        // Quest hit progress counts only damage left after the dummy clamp.
        if (from is Player challenger && amount > 0)
            Quests.OnHit(challenger, Kind);
    }

    protected override void Die(Creature killer)
    {
        base.Die(killer);
        // A kill by a Helper is credited to its owner.
        Player hunter = killer as Player ?? (killer as Helper)?.Owner;
        if (hunter != null)
        {
            if (Rules.Monsters.TryGetValue(Kind, out MonsterType type))
                GroundView.Instance?.AddLocalCorpse(type, Tile, Floor, Rng);
            hunter.AddExperience(Experience);
            Quests.OnKill(hunter, Kind);
            hunter.HuntKill(Kind);
        }
        // The respawn runs whoever the killer was. If home is blocked, it waits 3 more seconds and
        // then revives on the nearest free tile found.
        GetTree().CreateTimer(RespawnSeconds).Timeout += () =>
        {
            if (World.IsWalkable(_home, Floor))
                Revive(_home);
            else
                GetTree().CreateTimer(3).Timeout += () =>
                    Revive(FindFreeNear(_home));
        };
    }

    /// <summary>
    /// Scans growing squares of radius 1 to 4, row by row, and rescans the inner tiles each time.
    /// The first walkable tile wins; if none is found it returns the original tile.
    /// </summary>
    private Vector2I FindFreeNear(Vector2I tile)
    {
        for (int radius = 1; radius <= 4; radius++)
            for (int y = -radius; y <= radius; y++)
                for (int x = -radius; x <= radius; x++)
                {
                    Vector2I candidate = tile + new Vector2I(x, y);
                    if (World.IsWalkable(candidate, Floor)) return candidate;
                }
        return tile;
    }
}
