using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared.Map;

namespace Elderfalls.Shared;

/// <summary>
/// Los objetos y muebles del mapa que hacen algo, según su modelo: lo que se ve al registrarlos,
/// si son asiento, caja fuerte o fuente de agua, si se empujan y lo que guardan como alijo.
/// Los muebles de las casas cuentan como objetos sueltos de su planta.
/// </summary>
public static class Furniture
{
    // Un alijo es el premio de un mueble: "alijo:modelo@x,y,planta".
    private const string StashPrefix = "alijo:";

    private static Dictionary<string, FurnitureKind> _kinds = new();

    internal static void Load(string json) =>
        _kinds = GameData.ById(GameData.ReadList<FurnitureKind>(json), k => k.Model);

    internal static FurnitureKind Kind(string model) => model != null ? _kinds.GetValueOrDefault(model) : null;

    /// <summary>Lo que se puede registrar en la casilla, o null.</summary>
    public static PropDef At(WorldMap map, int x, int y, int level) =>
        Find(map, x, y, level, k => k.Text.Length > 0);

    /// <summary>El asiento de la casilla (su giro dice hacia dónde se mira), o null.</summary>
    public static PropDef SeatAt(WorldMap map, int x, int y, int level) => Find(map, x, y, level, k => k.Seat);

    /// <summary>Lo que se ve al registrarlo.</summary>
    public static string Look(PropDef prop) => Kind(prop.Model).Text;

    /// <summary>Si el premio de ese id es el alijo de un mueble (no un cofre a la vista).</summary>
    public static bool IsStash(string rewardId) => rewardId.StartsWith(StashPrefix);

    /// <summary>Da su alijo a cada mueble del mapa que lo guarda y aún no tiene premio en su casilla.</summary>
    public static void Fill(WorldMap map)
    {
        foreach (PropDef p in Pieces(map).Where(p => Kind(p.Model)?.Stash.Length > 0).ToList())
            if (!map.Rewards.Any(r => r.X == p.X && r.Y == p.Y && r.Level == p.Level))
                map.Rewards.Add(new RewardDef($"{StashPrefix}{p.Model}@{p.X},{p.Y},{p.Level}", p.X, p.Y, p.Level));
    }

    /// <summary>Lo que guarda el alijo de ese id.</summary>
    internal static string[] StashOf(string rewardId) =>
        Kind(rewardId[StashPrefix.Length..rewardId.IndexOf('@')])?.Stash ?? Array.Empty<string>();

    /// <summary>Si a como mucho range casillas de (x, y) hay algo así.</summary>
    internal static bool Near(WorldMap map, int x, int y, int level, int range, Func<FurnitureKind, bool> what) =>
        Pieces(map).Any(p => p.Level == level && Movement.Steps(p.X, p.Y, x, y) <= range
            && Kind(p.Model) is { } k && what(k));

    private static PropDef Find(WorldMap map, int x, int y, int level, Func<FurnitureKind, bool> what) =>
        Pieces(map).FirstOrDefault(p => p.X == x && p.Y == y && p.Level == level && Kind(p.Model) is { } k && what(k));

    // Los objetos sueltos y los muebles de las casas, todos como objetos.
    private static IEnumerable<PropDef> Pieces(WorldMap map) => map.Props.Concat(map.Houses.SelectMany(h =>
        h.Furniture.Select(f => new PropDef(f.Kit, f.Model, f.X, f.Y, f.Scale, f.Rot, h.Level))));
}

/// <summary>Lo que hace un modelo del mapa. Stash: lo que guarda como alijo (premios como los de los cofres).</summary>
public class FurnitureKind
{
    public string Model { get; init; } = "";
    public string Text { get; init; } = "";
    public bool Seat { get; init; }
    public bool Safe { get; init; }
    public bool Water { get; init; }
    public bool Movable { get; init; }
    public string[] Stash { get; init; } = Array.Empty<string>();
}
