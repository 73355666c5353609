namespace Elderfalls.Shared;

/// <summary>Una cacería ofrecida: cuántos de qué criatura hay que cazar y los puntos que da.</summary>
public class HuntOffer
{
    public string Kind { get; set; }
    public int Goal { get; set; }
    public int Points { get; set; }
}
