using System.Collections.Generic;

namespace Elderfalls.Shared;

/// <summary>Las cacerías de un personaje: la activa (o null), las ofertas, el progreso y los puntos.</summary>
public class HuntState
{
    public HuntOffer Active { get; set; }
    public List<HuntOffer> Offers { get; set; } = new();
    public int Progress { get; set; }
    public int Points { get; set; }
    public int Completed { get; set; }
    public long FreeRerollAt { get; set; }
}
