namespace Elderfalls.Shared;

/// <summary>Una vocación: su nombre, lo que gana por nivel y cómo se recupera.</summary>
public class VocationDef
{
    public Vocation Id { get; init; }
    public string Name { get; init; } = "";
    public int HpPerLevel { get; init; }
    public int ManaPerLevel { get; init; }
    public int CapPerLevel { get; init; }
    /// <summary>Vida que recupera cada HpRegenSeconds.</summary>
    public int HpRegen { get; init; }
    public double HpRegenSeconds { get; init; }
    /// <summary>Maná que recupera cada ManaRegenSeconds.</summary>
    public int ManaRegen { get; init; }
    public double ManaRegenSeconds { get; init; }
}
