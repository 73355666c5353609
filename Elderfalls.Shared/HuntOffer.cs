namespace Elderfalls.Shared;

/// <summary>Una cacería ofrecida: cuántos de qué criatura hay que cazar, los puntos que da y lo que se cobra.</summary>
public class HuntOffer
{
    public string Kind { get; set; }
    public int Goal { get; set; }
    public int Points { get; set; }
    public int Gold { get; set; }
    public int Potions { get; set; }
    public int Exp { get; set; }
}
