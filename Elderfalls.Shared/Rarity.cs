namespace Elderfalls.Shared;

/// <summary>La rareza de un objeto, de menos a más.</summary>
public enum Rarity
{
    Common,
    Peculiar,
    Rare,
}
