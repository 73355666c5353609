using System.Collections.Generic;
using System.Linq;

namespace Elderfalls.Shared;

/// <summary>
/// Lo que hay en el suelo: objetos tirados y restos con su botín. Todo se deshace con el tiempo
/// (los objetos a los 10 minutos de tirarlos o moverlos, los restos a los 5). Unos restos con dueño
/// solo los abre él durante el primer minuto. Los tiempos son segundos.
/// </summary>
public class GroundState
{
    private const double ItemSeconds = 600, CorpseSeconds = 300, OwnerSeconds = 60;
    // Hasta dónde se tira o se mueve algo.
    private const int ThrowRange = 7;

    private readonly Dictionary<int, GroundItem> _items = new();
    private readonly Dictionary<int, Corpse> _corpses = new();
    private int _nextId = 1;

    public IReadOnlyDictionary<int, GroundItem> Items => _items;
    public IReadOnlyDictionary<int, Corpse> Corpses => _corpses;

    /// <summary>Unos restos; owner 0 si cualquiera puede abrirlos ya.</summary>
    public Corpse AddCorpse(string kind, int x, int y, int floor, IEnumerable<string> items, int gold, int owner, double now)
    {
        var corpse = new Corpse
        {
            Id = _nextId++, Kind = kind, X = x, Y = y, Floor = floor, Items = items.ToList(), Gold = gold,
            Owner = owner, Since = now,
        };
        _corpses[corpse.Id] = corpse;
        return corpse;
    }

    /// <summary>Null si who, en (x, y, floor), puede abrir los restos; si no, por qué.</summary>
    public string CanOpen(Corpse corpse, int who, int x, int y, int floor, double now)
    {
        if (!Movement.Beside(x, y, floor, corpse.X, corpse.Y, corpse.Floor)) return "Está demasiado lejos.";
        if (corpse.Owner != 0 && corpse.Owner != who && now < corpse.Since + OwnerSeconds)
            return "Aún no puedes abrirlo: es de quien lo cazó.";
        return null;
    }

    /// <summary>
    /// Coge lo del hueco index de los restos (-1 es el oro). Devuelve lo que se dice, o null si no se
    /// cogió nada (y en reason, por qué).
    /// </summary>
    public string Take(Corpse corpse, int index, Inventory inventory, ref int gold, ref int potions, out string reason, CharacterSheet sheet)
    {
        reason = null;
        if (index < 0)
        {
            if (corpse.Gold <= 0) return null;
            int coins = corpse.Gold;
            gold += coins;
            corpse.Gold = 0;
            return coins == 1 ? "Coges 1 moneda de oro." : $"Coges {coins} monedas de oro.";
        }
        if (index >= corpse.Items.Count) return null;
        string item = corpse.Items[index];
        if (Rewards.TakesBagSlot(item) && inventory.BagFull)
        {
            reason = "Tu mochila está llena.";
            return null;
        }
        corpse.Items.RemoveAt(index);
        Rewards.Give(item, inventory, sheet, ref potions);
        return $"Coges {Rewards.Describe(item)}.";
    }

    /// <summary>Tira al suelo, en (x, y), lo del hueco de la mochila; null si no se pudo (y en reason, por qué).</summary>
    public GroundItem DropFromBag(Inventory inventory, int bagIndex, int px, int py, int floor, int x, int y, double now, out string reason)
    {
        reason = null;
        if (bagIndex < 0 || bagIndex >= inventory.Bag.Count)
        {
            reason = "Ahí no hay nada.";
            return null;
        }
        if (Movement.Steps(px, py, x, y) > ThrowRange)
        {
            reason = "Está demasiado lejos.";
            return null;
        }
        var dropped = new GroundItem { Id = _nextId++, Item = inventory.RemoveAt(bagIndex), X = x, Y = y, Floor = floor, Since = now };
        _items[dropped.Id] = dropped;
        return dropped;
    }

    /// <summary>Recoge el objeto si está al lado y cabe en la mochila.</summary>
    public bool PickUp(GroundItem item, Inventory inventory, int px, int py, int floor, out string reason)
    {
        reason = !Movement.Beside(px, py, floor, item.X, item.Y, item.Floor) ? "Está demasiado lejos."
            : inventory.BagFull ? "Tu mochila está llena." : null;
        if (reason != null) return false;
        _items.Remove(item.Id);
        inventory.Add(item.Item);
        return true;
    }

    /// <summary>Mueve un objeto que está al lado a (x, y) de su planta; vuelve a contar su tiempo.</summary>
    public bool Move(GroundItem item, int px, int py, int floor, int x, int y, double now, out string reason)
    {
        reason = !Movement.Beside(px, py, floor, item.X, item.Y, item.Floor) || Movement.Steps(px, py, x, y) > ThrowRange
            ? "Está demasiado lejos." : null;
        if (reason != null) return false;
        item.X = x;
        item.Y = y;
        item.Since = now;
        return true;
    }

    /// <summary>Quita lo que ha cumplido su tiempo; devuelve sus ids.</summary>
    public IEnumerable<int> Decay(double now)
    {
        var gone = _items.Values.Where(i => now >= i.Since + ItemSeconds).Select(i => i.Id)
            .Concat(_corpses.Values.Where(c => now >= c.Since + CorpseSeconds).Select(c => c.Id)).ToList();
        foreach (int id in gone)
        {
            _items.Remove(id);
            _corpses.Remove(id);
        }
        return gone;
    }
}

/// <summary>Un objeto en el suelo, desde cuándo está ahí.</summary>
public class GroundItem
{
    public int Id { get; init; }
    public string Item { get; init; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Floor { get; init; }
    public double Since { get; set; }
}

/// <summary>Unos restos: de qué criatura ("player" si de un jugador), su botín, su oro y su dueño.</summary>
public class Corpse
{
    public int Id { get; init; }
    public string Kind { get; init; }
    public int X { get; init; }
    public int Y { get; init; }
    public int Floor { get; init; }
    public List<string> Items { get; init; }
    public int Gold { get; set; }
    public int Owner { get; init; }
    public double Since { get; init; }
}
