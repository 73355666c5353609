namespace Elderfalls.Shared;

/// <summary>Una línea del botín: el objeto, la probabilidad (0 a 1) y cuántos como mucho.</summary>
public class LootDef
{
    public string Item { get; init; } = "";
    public float Chance { get; init; }
    public int Count { get; init; } = 1;
}
