/*
 * Drives non-hostile town figures that wander inside a square around a home tile. Create builds
 * each figure from a role table and a seeded generator, choosing its body, name and speed; _Ready
 * dresses it and reserves its tile in a static set shared by all figures, and _ExitTree releases
 * it. While a figure stands still, _Process counts down a speech timer and a pause timer, then
 * steps to a random free neighbouring tile, moving its reservation before walking. Chat makes it
 * speak at once and pushes the next unprompted line further back.
 */
using System.Collections.Generic;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;

namespace JuegoMmo;

/// Figura de relleno del pueblo: aparece en la plaza con su uniforme, responde a
/// doble pulsación y pasea por su zona sin salirse.
public partial class Townsfolk : Creature
{
    /// <summary>
    /// Fields in order: title, chance to move once a pause ends, pause range in seconds, whether a
    /// body variant may be picked, and speech lines. An empty title leaves the display name as the
    /// bare name.
    /// </summary>
    private static readonly Dictionary<string, Role> Roles = new()
    {
        ["comprador"] = new Role("", 0.55, 2.5, 6, 1, new[] { "¿A cuánto están las manzanas?", "Me llevo dos panes.", "Ayer estaba más barato…", "¡Qué buena pinta!", "Para la cena, con esto basta.", "¿Tiene algo más fresco?" }),
        ["vendedor"] = new Role("", 0.12, 4, 9, 1, new[] { "¡Fruta fresca de la granja!", "¡Pan recién hecho!", "¡Pasen y vean!", "¡Dos por el precio de uno!", "¡Lo mejor de toda la isla!" }),
        ["barbero"] = new Role("barbero", 0.15, 4, 9, 1, new[] { "¿Un arreglo de barba, forastero?", "Un buen corte te quita años.", "Siéntate, que no muerdo." }),
        ["guardia"] = new Role("guardia", 0.7, 1.5, 4, 0, new[] { "Circulen.", "Todo en orden.", "Ojo con las ratas de las cloacas.", "Nada que ver aquí." }),
        ["aldeano"] = new Role("", 0.5, 2, 6, 1, new[] { "Buenos días.", "Dicen que en los montes del norte acampa un orco enorme.", "Hoy sopla viento del mar.", "¿Has visto qué grandes salen las calabazas este año?", "Otra cápsula se abrió anoche…" }),
        ["entrenador"] = new Role("entrenador", 0.2, 3, 7, 0, new[] { "¡Golpe firme, pies quietos!", "Pégale al muñeco hasta que no te tiemble el brazo.", "¡Otra vez! ¡Más fuerte!", "Con escudo se aguanta el doble." }),
    };

    private static readonly string[] Names =
    {
        "Mirna", "Teo", "Galo", "Ilse", "Nuño", "Berta", "Casio", "Delia", "Ezra",
        "Fabia", "Gil", "Hebe", "Iván", "Juana", "Lino", "Maite", "Nilo", "Olga",
        "Pío", "Rita", "Saúl", "Tina", "Ulises", "Vera", "Yago", "Zoe",
    };

    /// <summary>
    /// Tile and floor pairs held by every figure, so one figure won't step onto a tile another
    /// holds.
    /// </summary>
    private static readonly HashSet<(Vector2I Tile, int Floor)> Taken = new();

    private Vector2I _home;
    private Role _role = Roles["aldeano"];
    private int _radius = 2;
    private double _wait = GD.RandRange(0.5, 3.0);
    private double _nextLine = GD.RandRange(8.0, 40.0);
    private readonly RandomNumberGenerator _rng = new();

    public override bool IsHostile => false;

    /// Aldeano con su uniforme y el rol que lleve nombre. `radius` casilla de métrica
    /// Chebyshev alrededor de `home` dentro de la cual pasea.
    public static Townsfolk Create(string role, Vector2I home, int radius)
    {
        var figure = new Townsfolk { _home = home, _radius = Mathf.Max(0, radius) };
        // Mixes the home coordinates and the role's hash, so this figure's gender, name, outfit,
        // facing, lines and steps all come from its own generator.
        figure._rng.Seed = (ulong)(home.X * 92821 + home.Y * 68917 + role.GetHashCode());
        // Unknown role names fall back to the villager role.
        figure._role = Roles.TryGetValue(role, out var r) ? r : Roles["aldeano"];
        // Roles with Body 0 always get gender 0 and body 0; the rest pick a gender at random and
        // use body 1 only if PlayerLooks reports it available.
        int gender = figure._role.Body != 0 ? figure._rng.RandiRange(0, 1) : 0;
        int body = figure._role.Body != 0 && PlayerLooks.Available(gender, 1) ? 1 : 0;
        figure.ModelPath = PlayerLooks.ModelFor(gender, body);
        figure.AnimationDonor = "res://assets/characters/tripo/hero_knight.glb";
        figure.ModelScale = PlayerLooks.ScaleFor(gender, body);
        figure.HeadHeight = PlayerLooks.HeadFor(gender, body);
        figure.UseTripoAnimations();
        string name = Names[figure._rng.RandiRange(0, Names.Length - 1)];
        // For example, the name "Teo" with the barber role gives "Teo, barbero".
        figure.DisplayName = figure._role.Title.Length > 0 ? $"{name}, {figure._role.Title}" : name;
        figure.Speed = 60;
        return figure;
    }

    public override void _Ready()
    {
        int Pick()
        {
            return _rng.RandiRange(0, Look.Palette.Length - 1);
        }
        base._Ready();
        Pushable = false;
        LocalCombat = false;
        AddToGroup("townsfolk");
        // Guards get fixed nearest-palette colours in the second and third slots; every other
        // slot, and every slot for other roles, is a random palette index.
        ApplyOutfit(_role.Title == "guardia" ? Look.Pack(Pick(), Look.Nearest(0.15f, 0.25f, 0.55f), Look.Nearest(0.20f, 0.20f, 0.25f), Pick()) : Look.Pack(Pick(), Pick(), Pick(), Pick()));
        Face((Direction)_rng.RandiRange(0, 3));
        Taken.Add((Tile, Floor));
    }

    public override void _ExitTree()
    {
        Taken.Remove((Tile, Floor));
        base._ExitTree();
    }

    /// <summary>
    /// Empty override: damage has no effect on townsfolk.
    /// </summary>
    public override void TakeDamage(int amount, Creature? from)
    {
    }

    /// Doble pulsación: se vuelve hacia el jugador y dice su día — siempre sale algo.
    public void Chat()
    {
        if (GetTree().GetFirstNodeInGroup("player") is Player player)
        {
            FaceTowards(player.Tile);
        }
        Say(_role.Lines[_rng.RandiRange(0, _role.Lines.Length - 1)]);
        // Restarting the timer at 20–50 seconds keeps an unprompted line from following right
        // after the chat.
        _nextLine = GD.RandRange(20d, 50d);
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (IsMoving)
        {
            return;
        }
        PlayAnimation(AnimIdle, false);
        // Near means the same floor and within 10 tiles by straight-line distance.
        bool near = GetTree().GetFirstNodeInGroup("player") is Player p && p.Floor == Floor && p.Tile.DistanceTo(Tile) <= 10;
        // The timer restarts whether or not the player is near, so distant figures stay silent yet
        // keep their rhythm.
        if ((_nextLine -= delta) <= 0)
        {
            _nextLine = GD.RandRange(25.0, 70.0);
            if (near)
            {
                Say(_role.Lines[_rng.RandiRange(0, _role.Lines.Length - 1)]);
            }
        }
        bool onYou = GetTree().GetFirstNodeInGroup("player") is Player q && q.Tile == Tile && q.Floor == Floor;
        // El vecino se echa a un lado si el jugador se le planta encima, aunque aún le toque esperar.
        if (!onYou && (_wait -= delta) > 0)
        {
            return;
        }
        // Each attempt draws a new pause; a guard, for example, waits 1.5–4 seconds and then moves
        // with a 70% chance.
        _wait = GD.RandRange(_role.PauseMin, _role.PauseMax);
        // When the player stands on the figure, both the wait and the chance roll are skipped, so
        // it always tries to step aside.
        if (!onYou && _rng.Randf() > _role.MoveChance)
        {
            return;
        }
        var options = new List<Vector2I>();
        foreach (var step in new[] { Vector2I.Up, Vector2I.Down, Vector2I.Left, Vector2I.Right })
        {
            var candidate = Tile + step;
            // Chebyshev bound: with home (5,5) and radius 2, the candidate (8,5) is rejected
            // because |8−5| = 3 > 2.
            if (Mathf.Abs(candidate.X - _home.X) > _radius || Mathf.Abs(candidate.Y - _home.Y) > _radius)
            {
                continue;
            }
            if (!World.IsWalkable(candidate, Floor) || Taken.Contains((candidate, Floor)))
            {
                continue;
            }
            // Stair tiles and workbench tiles are never chosen.
            if (World.Map.StairsTarget(candidate.X, candidate.Y, Floor) is not null
                || World.Map.ObstacleAt(candidate.X, candidate.Y, Floor) == Obstacle.Workbench)
            {
                continue;
            }
            if (GetTree().GetFirstNodeInGroup("player") is Player r && r.Tile == candidate && r.Floor == Floor)
            {
                continue;
            }
            options.Add(candidate);
        }
        // Boxed in: the figure stays put until its next attempt.
        if (options.Count == 0)
        {
            return;
        }
        var next = options[_rng.RandiRange(0, options.Count - 1)];
        // Moving the reservation before walking lets other figures see the destination as taken
        // during the walk.
        Taken.Remove((Tile, Floor));
        Taken.Add((next, Floor));
        FaceTowards(next);
        MoveTo(next);
    }

    private sealed record Role(string Title, double MoveChance, double PauseMin, double PauseMax, int Body, string[] Lines);
}
