using System;
using System.Collections.Generic;
using System.Linq;

namespace Elderfalls.Shared;

/// <summary>
/// Las cacerías: se eligen entre tres ofertas de criaturas del mapa al alcance del nivel, se
/// cuentan las muertes y se cobran. Cambiar las ofertas es gratis cada media hora; si no, cuesta 25 de oro.
/// Los tiempos son segundos Unix.
/// </summary>
public static class Hunts
{
    private const int OfferCount = 3;
    private const int RerollPrice = 25;
    private const long FreeRerollSeconds = 30 * 60;

    private static List<HuntDef> _all = new();

    internal static void Load(string json) => _all = GameData.ReadList<HuntDef>(json);

    public static string Choose(HuntState state, int index)
    {
        if (state.Active != null) return "Ya tienes una cacería en curso.";
        if (index < 0 || index >= state.Offers.Count) return "Esa oferta ya no está.";
        state.Active = state.Offers[index];
        state.Progress = 0;
        state.Offers.Clear();
        return $"Cacería aceptada: {Describe(state.Active)}.";
    }

    /// <summary>Cobra la cacería cumplida: suma sus puntos y la devuelve; null si no está cumplida.</summary>
    public static HuntOffer Claim(HuntState state)
    {
        if (!Done(state)) return null;
        HuntOffer done = state.Active;
        state.Points += done.Points;
        state.Completed++;
        Cancel(state);
        return done;
    }

    public static void Cancel(HuntState state)
    {
        state.Active = null;
        state.Progress = 0;
    }

    /// <summary>Cuenta una muerte para la cacería activa; true si contó.</summary>
    public static bool OnKill(HuntState state, string kind)
    {
        if (state.Active?.Kind != kind || Done(state)) return false;
        state.Progress++;
        return true;
    }

    public static bool Done(HuntState state) => state.Active != null && state.Progress >= state.Active.Goal;

    /// <summary>Sin cacería ni ofertas, saca ofertas nuevas.</summary>
    public static void EnsureOffers(HuntState state, int level, Random rng, HashSet<string> species)
    {
        if (state.Active == null && state.Offers.Count == 0)
            state.Offers = Draw(level, rng, species);
    }

    /// <summary>Lo que cuesta ahora cambiar las ofertas: nada si ya toca el cambio gratis.</summary>
    public static int RerollCost(HuntState state, long now) => now >= state.FreeRerollAt ? 0 : RerollPrice;

    /// <summary>Ofertas nuevas (el oro, si toca, lo cobra quien llama); el cambio gratis vuelve en media hora.</summary>
    public static void Reroll(HuntState state, int level, Random rng, HashSet<string> species, long now)
    {
        if (now >= state.FreeRerollAt)
            state.FreeRerollAt = now + FreeRerollSeconds;
        state.Offers = Draw(level, rng, species);
    }

    public static string Describe(HuntOffer offer) =>
        $"Caza {offer.Goal} × {(Rules.Monsters.TryGetValue(offer.Kind, out MonsterType m) ? m.Name.ToLowerInvariant() : offer.Kind)}";

    /// <summary>"120 de oro, 2 pociones, 300 de experiencia" (sin lo que es cero).</summary>
    public static string RewardText(HuntOffer offer)
    {
        var parts = new List<string>();
        if (offer.Gold > 0) parts.Add($"{offer.Gold} de oro");
        if (offer.Potions > 0) parts.Add(offer.Potions == 1 ? "1 poción" : $"{offer.Potions} pociones");
        if (offer.Exp > 0) parts.Add($"{offer.Exp} de experiencia");
        return string.Join(", ", parts);
    }

    // Hasta tres cacerías al azar de las criaturas que hay en el mapa y tocan a ese nivel.
    private static List<HuntOffer> Draw(int level, Random rng, HashSet<string> species) =>
        _all.Where(d => d.MinLevel <= level && species.Contains(d.Kind)).OrderBy(_ => rng.Next()).Take(OfferCount)
            .Select(d => new HuntOffer { Kind = d.Kind, Goal = d.Goal, Points = d.Points, Gold = d.Gold, Potions = d.Potions, Exp = d.Exp })
            .ToList();
}

/// <summary>Una cacería del catálogo: la oferta y el nivel desde el que se ofrece.</summary>
public class HuntDef : HuntOffer
{
    public int MinLevel { get; set; } = 1;
}
