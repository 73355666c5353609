namespace Elderfalls.Shared;

/// <summary>Las habilidades que se entrenan usándolas; el número es su sitio en la hoja.</summary>
public enum Skill
{
    Fist,
    Club,
    Sword,
    Axe,
    Distance,
    Shielding,
    Fishing,
}
