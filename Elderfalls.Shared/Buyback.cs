using System.Collections.Generic;

namespace Elderfalls.Shared;

/// <summary>Lo último que se ha vendido, para recomprarlo al mismo precio; lo más reciente primero.</summary>
public class Buyback
{
    public const int Max = 10;

    public List<(string Item, int Price)> Entries { get; } = new();

    public void Add(string item, int price)
    {
        Entries.Insert(0, (item, price));
        if (Entries.Count > Max)
            Entries.RemoveAt(Max);
    }

    /// <summary>Recompra la entrada: "Recompras…" si se pudo; si no, por qué.</summary>
    public string Take(int index, Inventory inventory, ref int gold)
    {
        if (index < 0 || index >= Entries.Count) return "Ya no está.";
        var (item, price) = Entries[index];
        if (gold < price) return "No tienes suficiente oro.";
        if (inventory.BagFull) return "Tu mochila está llena.";
        Entries.RemoveAt(index);
        gold -= price;
        inventory.Add(item);
        return $"Recompras {Items.Get(item)?.Name.ToLowerInvariant() ?? item} por {price} de oro.";
    }
}
