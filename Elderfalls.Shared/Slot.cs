namespace Elderfalls.Shared;

/// <summary>
/// Dónde se lleva un objeto; None es lo que solo va en la mochila. Los nombres de
/// después son otros nombres de las mismas ranuras.
/// </summary>
public enum Slot
{
    None,
    Amulet,
    Helmet,
    Weapon,
    Armor,
    Shield,
    Ring,
    Legs,
    Boots,

    Bags = None,
    Head = Helmet,
    Chest = Armor,
    MainHand = Weapon,
    Arm = Weapon,
    OffHand = Shield,
}
