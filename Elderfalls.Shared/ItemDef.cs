namespace Elderfalls.Shared;

/// <summary>Un objeto del catálogo: dónde se lleva, qué da y cómo se ve.</summary>
public class ItemDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>La clase de arma ("sword", "axe", "club"...), que decide la habilidad; "" si no es arma.</summary>
    public string Kind { get; init; } = "";
    public string Model { get; init; } = "";
    /// <summary>El color en HTML ("#b0b0b0") de la forma hecha a mano.</summary>
    public string Color { get; init; } = "#ffffff";
    public Slot Slot { get; init; }
    public Rarity Rarity { get; init; }
    /// <summary>El nivel necesario para llevarlo.</summary>
    public int Level { get; init; } = 1;
    public int Attack { get; init; }
    public int Defense { get; init; }
    public int Armor { get; init; }
    /// <summary>El oro que da un mercader por él.</summary>
    public int Value { get; init; }
    /// <summary>Cuántas casillas alcanza; más de una es un arma a distancia.</summary>
    public int Range { get; init; } = 1;
    public string Projectile { get; init; } = "";
    /// <summary>Dispara magia (una varita): no entrena la distancia.</summary>
    public bool IsMagic { get; init; }
    public bool UsesArrows { get; init; }
    public bool NoSell { get; init; }

    public bool IsRanged => Range > 1;
}
