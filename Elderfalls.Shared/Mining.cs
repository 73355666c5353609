using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared.Map;

namespace Elderfalls.Shared;

/// <summary>
/// Picar roca con un pico: cada golpe tiene una de cuatro de sacar un mineral (un objeto de clase
/// "ore" al azar); la roca de la que salió descansa cinco minutos.
/// </summary>
public class Mining
{
    private const double FindChance = 0.25, RestSeconds = 300;

    private readonly Dictionary<(int, int, int), double> _restUntil = new();

    public static bool IsRock(WorldMap map, int x, int y, int level) => map.ObstacleAt(x, y, level) is Obstacle.Rock or Obstacle.Stone;

    public static bool HasPick(Inventory inventory) => inventory.Carries("pick");

    /// <summary>Un golpe a la roca de (x, y) desde (px, py): lo que se dice y el mineral sacado, o null.</summary>
    public (string Message, string Found) Swing(WorldMap map, int x, int y, int level, int px, int py, int plevel,
        Inventory inventory, double now, Random rng)
    {
        if (!IsRock(map, x, y, level)) return ("Ahí no hay roca.", null);
        if (!Movement.Beside(px, py, plevel, x, y, level)) return ("Está demasiado lejos.", null);
        if (!HasPick(inventory)) return ("Necesitas un pico.", null);
        if (now < _restUntil.GetValueOrDefault((x, y, level))) return ("Esta roca está agotada. Vuelve más tarde.", null);
        if (inventory.BagFull) return ("Tu mochila está llena.", null);
        var ores = Items.All.Values.Where(i => i.Kind == "ore").ToList();
        if (ores.Count == 0 || rng.NextDouble() >= FindChance) return ("Golpeas la roca, pero no sale nada.", null);
        ItemDef ore = ores[rng.Next(ores.Count)];
        inventory.Add(ore.Id);
        _restUntil[(x, y, level)] = now + RestSeconds;
        return ($"Encuentras {ore.Name.ToLowerInvariant()}.", ore.Id);
    }
}
