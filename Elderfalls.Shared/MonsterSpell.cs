using System;

namespace Elderfalls.Shared;

/// <summary>
/// Un hechizo de criatura: Kind es "heal", "wave", "missile" o "ball"; Element su elemento
/// ("fire", "ice", "physical"...); se tira con Chance cada vez y alcanza Range casillas.
/// </summary>
public class MonsterSpell
{
    public string Kind { get; init; } = "";
    public string Element { get; init; } = "";
    public double Chance { get; init; }
    public int Range { get; init; }
    public int Min { get; init; }
    public int Max { get; init; }

    /// <summary>Lo que cura o hiere esta vez: entre Min y Max.</summary>
    public int Roll(Random rng) => rng.Next(Min, Max + 1);
}
