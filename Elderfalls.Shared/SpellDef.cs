using System;

namespace Elderfalls.Shared;

/// <summary>
/// Un hechizo: se lanza diciendo sus palabras. Effect decide qué hace ("heal", "haste",
/// "light", "strike", "wave", "area"; vacío en los que el cliente conoce por sus palabras).
/// Sin vocaciones, lo puede lanzar cualquiera.
/// </summary>
public class SpellDef
{
    public string Words { get; init; } = "";
    public string Name { get; init; } = "";
    public int Level { get; init; } = 1;
    public int Mana { get; init; }
    public Vocation[] Vocations { get; init; } = Array.Empty<Vocation>();
    public string Effect { get; init; } = "";
    public string Element { get; init; } = "";
    /// <summary>La base y la variación de lo que cura o hiere.</summary>
    public int Base { get; init; }
    public int Variation { get; init; }
    /// <summary>Cuánto dura (la rapidez); 0 es lo de siempre.</summary>
    public int Seconds { get; init; }
    /// <summary>Un ataque: deja más rato agotado.</summary>
    public bool Aggressive { get; init; }
}
