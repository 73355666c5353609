using System;
using System.Collections.Generic;

namespace Elderfalls.Shared;

/// <summary>Un NPC: quién es, cómo se ve, qué dice y qué vende.</summary>
public class NpcDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Model { get; init; } = "";
    public float Scale { get; init; } = 1f;
    /// <summary>El saludo; {0} es el nombre de quien saluda.</summary>
    public string Greeting { get; init; } = "";
    public string Farewell { get; init; } = "";
    public bool BuysItems { get; init; }
    /// <summary>Lo que anuncia en voz alta cuando nadie le habla.</summary>
    public string[] Ads { get; init; } = Array.Empty<string>();
    /// <summary>Temas de charla: palabra clave y respuesta.</summary>
    public Dictionary<string, string> Topics { get; init; } = new();
    public NpcOffer[] Offers { get; init; } = Array.Empty<NpcOffer>();
}

/// <summary>
/// Algo que el NPC ofrece: se pide con cualquiera de sus palabras. Item es el objeto, o
/// "vocation:x", "travel:ciudad", "rune:ciudad" para vocaciones, barcos y runas.
/// </summary>
public class NpcOffer
{
    public string[] Keywords { get; init; } = Array.Empty<string>();
    public string Name { get; init; } = "";
    public int Price { get; init; }
    public string Item { get; init; } = "";
}
