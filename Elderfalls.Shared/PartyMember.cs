namespace Elderfalls.Shared;

/// <summary>Un miembro del grupo: su estado y dónde está. Issue dice por qué no comparte ("" si comparte).</summary>
public record PartyMember(int Id, string Name, int Level, int Hp, int MaxHp, int Vocation, bool Near,
    int Mana, int MaxMana, int X, int Y, int Floor, string Issue);
