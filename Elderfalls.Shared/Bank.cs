using System.Collections.Generic;
using Elderfalls.Shared.Map;

namespace Elderfalls.Shared;

/// <summary>
/// El banco: oro y una cámara de 30 objetos que no se pierden. Se usa al lado de una caja fuerte.
/// Cada operación devuelve lo que se dice ("Guardas…", "Sacas…", "Ingresas…" si salió bien).
/// </summary>
public static class Bank
{
    public const int Capacity = 30;

    /// <summary>Si en la casilla hay una caja fuerte.</summary>
    public static bool IsSafe(WorldMap map, int x, int y, int level) => Furniture.Near(map, x, y, level, 0, k => k.Safe);

    /// <summary>Si desde (x, y) se alcanza una caja fuerte.</summary>
    public static bool Near(WorldMap map, int x, int y, int level) => Furniture.Near(map, x, y, level, 1, k => k.Safe);

    public static string Put(Inventory inventory, BankState bank, int bagIndex)
    {
        if (bagIndex < 0 || bagIndex >= inventory.Bag.Count) return "Ahí no hay nada.";
        if (bank.Items.Count >= Capacity) return "Tu cámara del banco está llena.";
        string item = inventory.RemoveAt(bagIndex);
        bank.Items.Add(item);
        return $"Guardas {Name(item)} en el banco.";
    }

    public static string Take(Inventory inventory, BankState bank, int index)
    {
        if (index < 0 || index >= bank.Items.Count) return "Ahí no hay nada.";
        if (inventory.BagFull) return "Tu mochila está llena.";
        string item = bank.Items[index];
        bank.Items.RemoveAt(index);
        inventory.Add(item);
        return $"Sacas {Name(item)} del banco.";
    }

    public static string PutGold(ref int gold, BankState bank, int amount)
    {
        if (amount <= 0 || amount > gold) return "No llevas tanto oro.";
        gold -= amount;
        bank.Gold += amount;
        return $"Ingresas {amount} de oro.";
    }

    public static string TakeGold(ref int gold, BankState bank, int amount)
    {
        if (amount <= 0 || amount > bank.Gold) return "No tienes tanto oro en el banco.";
        bank.Gold -= amount;
        gold += amount;
        return $"Sacas {amount} de oro del banco.";
    }

    private static string Name(string item) => Items.Get(item)?.Name.ToLowerInvariant() ?? item;
}

/// <summary>Lo que un personaje tiene en el banco.</summary>
public class BankState
{
    public int Gold { get; set; }
    public List<string> Items { get; set; } = new();
}
