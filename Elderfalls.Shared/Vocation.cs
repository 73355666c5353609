namespace Elderfalls.Shared;

/// <summary>La vocación de un personaje; None es el novato que aún no ha elegido.</summary>
public enum Vocation
{
    None,
    Knight,
    Paladin,
    Warrior,
    Mage,
    Hunter,
}
