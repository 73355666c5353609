using System;
using System.Collections.Generic;
using System.Linq;

namespace Elderfalls.Shared;

/// <summary>Lo que lleva un personaje: el equipo, por ranura, y la mochila de 20 huecos.</summary>
public class Inventory
{
    /// <summary>Los huecos de la mochila.</summary>
    public const int Capacity = 20;
    /// <summary>Las ranuras de equipo, contando None (la 0, siempre vacía).</summary>
    public const int SlotCount = (int)Slot.Boots + 1;

    /// <summary>El id de lo puesto en cada ranura, o null.</summary>
    public string[] Equipped { get; private set; } = new string[SlotCount];
    public List<string> Bag { get; } = new();

    public bool BagFull => Bag.Count >= Capacity;

    public string this[Slot slot] => Equipped[(int)slot];

    public ItemDef ItemAt(Slot slot) => Items.Get(Equipped[(int)slot]);

    public int Attack => ItemAt(Slot.Weapon)?.Attack ?? 0;
    /// <summary>La defensa con que se para: la del escudo o, sin él, la del arma.</summary>
    public int Defense => (ItemAt(Slot.Shield) ?? ItemAt(Slot.Weapon))?.Defense ?? 0;
    public int Armor => Equipped.Sum(id => Items.Get(id)?.Armor ?? 0);

    /// <summary>El inventario con el que se empieza: vacío, el equipo llega de los cofres.</summary>
    public static Inventory Starter() => new();

    /// <summary>Mete un objeto en la mochila si cabe.</summary>
    public void Add(string item)
    {
        if (!BagFull)
            Bag.Add(item);
    }

    /// <summary>Saca lo del hueco de la mochila; null si no hay nada.</summary>
    public string RemoveAt(int bagIndex)
    {
        if (bagIndex < 0 || bagIndex >= Bag.Count) return null;
        string item = Bag[bagIndex];
        Bag.RemoveAt(bagIndex);
        return item;
    }

    /// <summary>Se pone lo del hueco de la mochila; lo que llevaba ocupa su hueco. null si se pudo, o el porqué.</summary>
    public string Equip(int bagIndex, int level)
    {
        if (bagIndex < 0 || bagIndex >= Bag.Count) return "Ahí no hay nada.";
        ItemDef def = Items.Get(Bag[bagIndex]);
        if (def == null || def.Slot == Slot.None) return "Eso no se puede equipar.";
        if (level < def.Level) return $"Necesitas nivel {def.Level} para usarlo.";
        string worn = Equipped[(int)def.Slot];
        Equipped[(int)def.Slot] = def.Id;
        if (worn == null)
            Bag.RemoveAt(bagIndex);
        else
            Bag[bagIndex] = worn;
        return null;
    }

    /// <summary>Se quita lo de la ranura y va a la mochila. null si se pudo, o el porqué.</summary>
    public string Unequip(Slot slot)
    {
        string worn = Equipped[(int)slot];
        if (worn == null) return "No llevas nada ahí.";
        if (BagFull) return "Tu mochila está llena.";
        Equipped[(int)slot] = null;
        Bag.Add(worn);
        return null;
    }

    public void Load(InventoryData data)
    {
        Equipped = new string[SlotCount];
        Array.Copy(data.Equipped, Equipped, Math.Min(data.Equipped.Length, SlotCount));
        Bag.Clear();
        Bag.AddRange(data.Bag.Take(Capacity));
    }

    public InventoryData ToData() => new((string[])Equipped.Clone(), Bag.ToArray());
}
