using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared.Map;

namespace Elderfalls.Shared;

/// <summary>
/// Los cofres del mapa (<see cref="RewardDef"/>) y los premios. Un premio es "potion", "arrows:N",
/// "food:id" o un objeto; solo los objetos ocupan hueco en la mochila. Un cofre se abre una vez:
/// su id, y su grupo si tiene, quedan en lo hecho (de un grupo solo se abre uno).
/// </summary>
public static class Rewards
{
    private static Dictionary<string, ChestDef> _chests = new();

    internal static void Load(string json) => _chests = GameData.ById(GameData.ReadList<ChestDef>(json), c => c.Id);

    /// <summary>El cofre de la casilla, o null.</summary>
    public static RewardDef At(WorldMap map, int x, int y, int level) =>
        map.Rewards.FirstOrDefault(r => r.X == x && r.Y == y && r.Level == level);

    /// <summary>Abre el cofre desde (px, py) y da lo que tiene: "Recibes…" si se pudo; si no, por qué.</summary>
    public static string Open(RewardDef chest, Inventory inventory, CharacterSheet sheet, ref int potions, int px, int py, int plevel)
    {
        if (!Movement.Beside(px, py, plevel, chest.X, chest.Y, chest.Level)) return "Está demasiado lejos.";
        HashSet<string> done = sheet.Quests.Done;
        if (done.Contains(chest.Id)) return "Está vacío.";
        if (chest.Group.Length > 0 && done.Contains(chest.Group)) return "Ya abriste otro cofre de estos: solo se puede uno.";
        string[] items = Furniture.IsStash(chest.Id) ? Furniture.StashOf(chest.Id) : _chests.GetValueOrDefault(chest.Id)?.Items ?? Array.Empty<string>();
        if (!Fits(inventory, items)) return "Tu mochila está llena.";
        foreach (string item in items)
            Give(item, inventory, sheet, ref potions);
        done.Add(chest.Id);
        if (chest.Group.Length > 0) done.Add(chest.Group);
        return items.Length == 0 ? "Está vacío." : $"Recibes {string.Join(", ", items.Select(Describe))}.";
    }

    /// <summary>Da un premio: las pociones a la cuenta, las flechas y la comida a la hoja, lo demás a la mochila.</summary>
    public static void Give(string item, Inventory inventory, CharacterSheet sheet, ref int potions)
    {
        if (item == "potion")
            potions++;
        else if (Arrows(item) is { } arrows)
            sheet.Arrows += arrows;
        else if (Food.FromItem(item) is { } food)
            sheet.Food[food] = sheet.Food.GetValueOrDefault(food) + 1;
        else
            inventory.Add(item);
    }

    /// <summary>El premio en palabras: "una poción de vida", "12 flechas", "pan", "espada oxidada".</summary>
    public static string Describe(string item)
    {
        if (item == "potion") return "una poción de vida";
        if (Arrows(item) is { } arrows) return $"{arrows} flechas";
        if (Food.FromItem(item) is { } food) return Food.Get(food)?.Name.ToLowerInvariant() ?? food;
        return Items.Get(item)?.Name.ToLowerInvariant() ?? item;
    }

    /// <summary>Si el premio va a un hueco de la mochila.</summary>
    public static bool TakesBagSlot(string item) => item != "potion" && Arrows(item) == null && Food.FromItem(item) == null;

    /// <summary>Si los premios caben en la mochila.</summary>
    internal static bool Fits(Inventory inventory, IEnumerable<string> items) =>
        (items ?? Array.Empty<string>()).Count(TakesBagSlot) <= Inventory.Capacity - inventory.Bag.Count;

    private static int? Arrows(string item) => item.StartsWith("arrows:") ? int.Parse(item["arrows:".Length..]) : null;
}

/// <summary>Lo que guarda un cofre del mapa, por el id de su <see cref="RewardDef"/>.</summary>
public class ChestDef
{
    public string Id { get; init; } = "";
    public string[] Items { get; init; } = Array.Empty<string>();
}
