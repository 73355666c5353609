using System;
using System.Collections.Generic;

namespace Elderfalls.Shared;

/// <summary>El catálogo de objetos, el botín y los nombres de rarezas y ranuras.</summary>
public static class Items
{
    private static Dictionary<string, ItemDef> _all = new();

    /// <summary>Todos los objetos por su id.</summary>
    public static IReadOnlyDictionary<string, ItemDef> All => _all;

    internal static void Load(string json) =>
        _all = GameData.ById(GameData.ReadList<ItemDef>(json), i => i.Id);

    /// <summary>El objeto de ese id, o null si no existe.</summary>
    public static ItemDef Get(string id) => id != null && _all.TryGetValue(id, out ItemDef def) ? def : null;

    /// <summary>El botín de una criatura: cada línea sale con su probabilidad, de 1 a Count unidades.</summary>
    public static List<string> RollLoot(MonsterType type, Random rng)
    {
        var items = new List<string>();
        foreach (LootDef loot in type.Loot)
        {
            if (rng.NextDouble() >= loot.Chance) continue;
            int count = rng.Next(1, loot.Count + 1);
            for (int i = 0; i < count; i++)
                items.Add(loot.Item);
        }
        return items;
    }

    /// <summary>El texto de ayuda de un objeto: nombre, cifras, nivel y descripción.</summary>
    public static string Describe(ItemDef def)
    {
        var lines = new List<string> { def.Name };
        var stats = new List<string>();
        if (def.Attack > 0) stats.Add($"Ataque {def.Attack}");
        if (def.Defense > 0) stats.Add($"Defensa {def.Defense}");
        if (def.Armor > 0) stats.Add($"Armadura {def.Armor}");
        if (stats.Count > 0) lines.Add(string.Join(" · ", stats));
        if (def.Level > 1) lines.Add($"Nivel necesario: {def.Level}");
        if (def.Description.Length > 0) lines.Add(def.Description);
        return string.Join("\n", lines);
    }

    /// <summary>El color de una rareza, en HTML.</summary>
    public static string RarityColor(Rarity rarity) => rarity switch
    {
        Rarity.Peculiar => "#5aa0ff",
        Rarity.Rare => "#ffc640",
        _ => "#c8c8c8",
    };

    public static string RarityName(Rarity rarity) => rarity switch
    {
        Rarity.Peculiar => "Peculiar",
        Rarity.Rare => "Raro",
        _ => "Común",
    };

    public static string SlotName(Slot slot) => slot switch
    {
        Slot.Amulet => "Amuleto",
        Slot.Helmet => "Casco",
        Slot.Weapon => "Arma",
        Slot.Armor => "Armadura",
        Slot.Shield => "Escudo",
        Slot.Ring => "Anillo",
        Slot.Legs => "Piernas",
        Slot.Boots => "Botas",
        _ => "Objeto",
    };
}
