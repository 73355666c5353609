using System;
using System.Collections.Generic;
using Elderfalls.Shared.Map;

namespace Elderfalls.Shared;

/// <summary>
/// Pescar con caña en el agua hasta a cinco casillas: cada lance entrena la pesca y pica con una
/// probabilidad igual a la habilidad (en %); el pez ("food:fish") va a la despensa. El agua donde
/// se pescó descansa dos minutos.
/// </summary>
public class Fishing
{
    private const int CastRange = 5;
    private const double RestSeconds = 120;
    private const string Catch = "food:fish";

    private readonly Dictionary<(int, int, int), double> _restUntil = new();

    public static bool HasRod(Inventory inventory) => inventory.Carries("rod");

    public static bool IsWater(WorldMap map, int x, int y, int level) => map.GroundAt(x, y, level) is Ground.Water or Ground.DeepWater;

    /// <summary>Un lance al agua de (x, y) desde (px, py): lo que se dice y si picó.</summary>
    public (string Message, bool Caught) Cast(WorldMap map, int x, int y, int level, int px, int py, int plevel,
        Inventory inventory, CharacterSheet sheet, double now, Random rng)
    {
        if (!IsWater(map, x, y, level)) return ("Ahí no hay agua.", false);
        if (plevel != level || Movement.Steps(px, py, x, y) > CastRange) return ("Está demasiado lejos.", false);
        if (!HasRod(inventory)) return ("Necesitas una caña de pescar.", false);
        sheet.AddTries(Skill.Fishing, 1);
        if (now < _restUntil.GetValueOrDefault((x, y, level)) || rng.Next(100) >= sheet.Skills[(int)Skill.Fishing])
            return ("Lanzas el sedal, pero no pica nada.", false);
        int potions = 0;
        Rewards.Give(Catch, inventory, sheet, ref potions);
        _restUntil[(x, y, level)] = now + RestSeconds;
        return ($"Pescas {Rewards.Describe(Catch)}.", true);
    }
}
