using System.Collections.Generic;

namespace Elderfalls.Shared;

/// <summary>Las misiones de un personaje: las activas con su cuenta y lo hecho (misiones, cofres, pasos del Destino).</summary>
public class QuestState
{
    public Dictionary<string, int> Active { get; set; } = new();
    public HashSet<string> Done { get; set; } = new();
}
