using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;
using System.Linq;

namespace JuegoMmo;

/// <summary>
/// Efectos visuales de los hechizos al lanzarlos, comunes al jugador y a los
/// monstruos. El "wirk" se recibe tal cual lo lanza el servidor; en los hechizos de
/// criaturas el efecto es de zona, así que se calcula con el mismo mapa y las
/// mismas reglas que el del servidor (MonsterSpells).
/// </summary>
public static class SpellVisuals
{
    /// <summary>
    /// A caster with no parent is not in the world, so nothing is played. The world node is the
    /// caster's parent and receives all effects.
    /// </summary>
    public static void Play(Creature caster, string words, Creature target)
    {
        var world = caster.GetParent();
        if (world == null) return;
        // Monster casts use a colon-separated format and must be routed before the spell lookup.
        if (words.StartsWith("monstruo:"))
        {
            PlayMonster(caster, world, words);
            return;
        }
        // Solo el jugador pronuncia el hechizo; el de los monstruos queda en silencio.
        if (caster is Player) Sfx.Play("spell");
        // Hechizo de datos: sus efectos consultan su campo "effect".
        var data = Spells.Find(words);
        // A data spell with a non-empty effect overrides the named cases below. Words that match
        // neither path play nothing but the player's sound.
        if (data?.Effect is { Length: > 0 })
        {
            PlayGeneric(caster, world, data, target);
            return;
        }
        switch (words)
        {
            case "lux sana": // Curar herido
                caster.PlayOneShot("cast_a_spell");
                Vfx.Heal(world, caster.Position);
                break;
            case "ira ferro": // Golpe giratorio
                caster.PlayOneShot(caster.AnimAttack);
                Vfx.Whirl(world, caster.Position);
                break;
            case "fiat lux": // Luz: un destello que sube sobre el que lo lanza
                caster.PlayOneShot("cast_a_spell");
                SpellEffect.Spawn(world, caster.Position, new Color(1f, 0.9f, 0.55f), 1.8f);
                break;
            case "ventus pes": // Aceleración: ráfaga alrededor
                caster.PlayOneShot("cast_a_spell");
                Vfx.Haste(caster, 30f);
                break;
            case "impetus ferro": // Estocada: fogonazo en el golpe
                caster.PlayOneShot(caster.AnimAttack);
                Vfx.Burst(world, caster.Position, new Color(1f, 0.55f, 0.25f), 0.7f);
                // With no target only the burst plays. The target's position is read when the
                // timer fires, not at cast time.
                if (target != null)
                    Later(caster, 0.18, () => Vfx.Hit(world, target.Position + Vector3.Up, true,
                        new Color(1f, 0.6f, 0.25f)));
                break;
            case "sagitta acris": // Flecha envenenada: sale y, al llegar, estalla
                caster.PlayOneShot(caster.AnimAttack);
                if (target != null)
                {
                    Projectile.Spawn(world, caster.Position, target.Position, "arrow");
                    Later(caster, 0.30, () => Vfx.Hit(world, target.Position + Vector3.Up, true,
                        new Color(1f, 0.85f, 0.35f)));
                }
                break;
        }
    }

    // ---------- monstruos: "monstruo:<nombre>:<elemento>:<x>:<y>[:<dir>]" ----------

    private static void PlayMonster(Creature caster, Node world, string words)
    {
        var p = words.Split(':');
        // A malformed string is ignored silently. It needs at least five fields with integer
        // coordinates.
        if (p.Length < 5 || !int.TryParse(p[3], out var x) || !int.TryParse(p[4], out var y))
            return;
        var ice = p[2] == "ice";
        var map = caster.World.Map;
        switch (p[1])
        {
            case "heal": // Toque Curativo: el destello dorado sobre el que se ha curado
                caster.PlayOneShot("cast_a_spell");
                Vfx.Heal(world, caster.Position);
                break;
            // Without a sixth integer field for the direction, no case matches and nothing is
            // shown.
            case "wave" when p.Length >= 6 && int.TryParse(p[5], out var dir):
                var (fx, fy) = Protocol.DirVector(dir);
                caster.FaceTowards(new Vector2I(x + fx, y + fy));
                caster.PlayOneShot(caster.AnimAttack);
                // El abanico sale desde el emisor: cada anillo de casillas aparece un
                // poco después según su distancia.
                foreach (var ring in MonsterSpells.Wave(map, caster.Floor, x, y, dir)
                    .GroupBy(t => (t.X - x) * fx + (t.Y - y) * fy))
                {
                    // Each ring builds its own list, so each timer draws only its ring's tiles.
                    var at = ring.Select(t => GameConfig.TileToWorld(new Vector2I(t.X, t.Y))).ToList();
                    Later(caster, 0.05 + ring.Key * 0.04, () => Vfx.AreaFlames(world, at, ice));
                }
                break;
            case "missile": // Misil: sale hacia la casilla y, al llegar, estalla
            {
                var to = GameConfig.TileToWorld(new Vector2I(x, y));
                caster.FaceTowards(new Vector2I(x, y));
                caster.PlayOneShot(caster.AnimAttack);
                // Physical fires an arrow, ice fires ice, and every other element fires the fire
                // projectile.
                Projectile.Spawn(world, caster.Position, to,
                    p[2] == "physical" ? "arrow" : p[2] == "ice" ? "ice" : "fire");
                var tint = p[2] switch
                {
                    "death" => new Color(0.55f, 0.2f, 0.75f),
                    "poison" => new Color(0.35f, 0.85f, 0.3f),
                    "energy" => new Color(0.55f, 0.75f, 1f),
                    "holy" => new Color(1f, 0.95f, 0.6f),
                    "ice" => new Color(0.6f, 0.85f, 1f),
                    "physical" => new Color(0.85f, 0.8f, 0.7f),
                    _ => new Color(1f, 0.55f, 0.25f),
                };
                // The impact lands on the fixed target tile 0.28 s after launch, tinted by
                // element.
                Later(caster, 0.28, () => Vfx.Hit(world, to + Vector3.Up, false, tint));
                break;
            }
            case "ball": // Bola explosiva: sale y estalla en su área
            {
                var to = GameConfig.TileToWorld(new Vector2I(x, y));
                caster.FaceTowards(new Vector2I(x, y));
                caster.PlayOneShot(caster.AnimAttack);
                Projectile.Spawn(world, caster.Position, to, ice ? "ice" : "fire");
                // The area comes from MonsterSpells.Ball on the caster's map and floor, so the
                // drawn tiles match the server's.
                var at = MonsterSpells.Ball(map, caster.Floor, x, y)
                    .Select(t => GameConfig.TileToWorld(new Vector2I(t.X, t.Y))).ToList();
                Later(caster, 0.28, () => Vfx.AreaFlames(world, at, ice));
                break;
            }
        }
    }

    /// <summary>Color del hechizo según su elemento.</summary>
    public static Color ElementColor(string element) => element switch
    {
        "fire" => new Color(1f, 0.5f, 0.2f),
        "ice" => new Color(0.6f, 0.85f, 1f),
        "energy" => new Color(0.55f, 0.7f, 1f),
        "poison" => new Color(0.4f, 0.85f, 0.3f),
        "death" => new Color(0.55f, 0.2f, 0.75f),
        "holy" => new Color(1f, 0.95f, 0.6f),
        _ => new Color(0.9f, 0.85f, 0.75f),
    };

    /// <summary>Hechizos de datos, dirigidos por su campo "effect" (sin código de
    /// hechizo nuevo). Curar/Luz/Aceleración son propios del que lanza; Golpe y
    /// Onda van hacia el objetivo; el área rodea al que lanza. El área física
    /// reutiliza el golpe giratorio del jugador.</summary>
    private static void PlayGeneric(Creature caster, Node world, SpellDef spell, Creature target)
    {
        var tint = ElementColor(spell.Element);
        var ice = spell.Element == "ice";
        var map = caster.World.Map;
        switch (spell.Effect)
        {
            case "heal":
                caster.PlayOneShot("cast_a_spell");
                Vfx.Heal(world, caster.Position);
                break;
            case "haste":
                caster.PlayOneShot("cast_a_spell");
                // A duration of zero or less falls back to 30 seconds.
                Vfx.Haste(caster, (float)(spell.Seconds > 0 ? spell.Seconds : 30));
                break;
            case "light":
                caster.PlayOneShot("cast_a_spell");
                SpellEffect.Spawn(world, caster.Position, new Color(1f, 0.9f, 0.55f), 1.8f);
                break;
            // Strike and wave need a target. Without one no case matches and nothing is drawn.
            case "strike" when target != null:
                caster.FaceTowards(target.Tile);
                caster.PlayOneShot("cast_a_spell");
                Projectile.Spawn(world, caster.Position, target.Position,
                    spell.Element == "physical" ? "arrow" : ice ? "ice" : "fire");
                Later(caster, 0.28, () => Vfx.Hit(world, target.Position + Vector3.Up, true, tint));
                break;
            case "wave" when target != null:
            {
                // The wave starts at the caster's tile and points toward the target's tile.
                var dir = MonsterSpells.Facing(caster.Tile.X, caster.Tile.Y,
                    target.Tile.X, target.Tile.Y);
                var (fx, fy) = Protocol.DirVector(dir);
                caster.FaceTowards(caster.Tile + new Vector2I(fx, fy));
                caster.PlayOneShot("cast_a_spell");
                foreach (var ring in MonsterSpells.Wave(map, caster.Floor,
                    caster.Tile.X, caster.Tile.Y, dir)
                    .GroupBy(t => (t.X - caster.Tile.X) * fx + (t.Y - caster.Tile.Y) * fy))
                {
                    var at = ring.Select(t => GameConfig.TileToWorld(new Vector2I(t.X, t.Y))).ToList();
                    Later(caster, 0.05 + ring.Key * 0.04, () => Vfx.AreaFlames(world, at, ice));
                }
                break;
            }
            case "area":
            {
                // A physical area uses the attack animation and the whirl, and it stops before any
                // tile area is drawn.
                caster.PlayOneShot(spell.Element == "physical" ? caster.AnimAttack : "cast_a_spell");
                if (spell.Element == "physical")
                {
                    Vfx.Whirl(world, caster.Position);
                    break;
                }
                var at = MonsterSpells.Ball(map, caster.Floor, caster.Tile.X, caster.Tile.Y)
                    .Select(t => GameConfig.TileToWorld(new Vector2I(t.X, t.Y))).ToList();
                Vfx.AreaFlames(world, at, ice);
                SpellEffect.Spawn(world, caster.Position, tint, 2.2f);
                break;
            }
        }
    }

    /// <summary>
    /// The action is skipped if the owner is not in the tree. The timer belongs to the scene tree,
    /// not to the owner.
    /// </summary>
    private static void Later(Node owner, double seconds, System.Action act)
    {
        if (!owner.IsInsideTree()) return;
        owner.GetTree().CreateTimer(seconds).Timeout += act;
    }
}
