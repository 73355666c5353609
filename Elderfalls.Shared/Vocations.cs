using System;
using System.Collections.Generic;

namespace Elderfalls.Shared;

/// <summary>Las vocaciones y los nombres de las habilidades.</summary>
public static class Vocations
{
    private static Dictionary<Vocation, VocationDef> _all = new();

    internal static void Load(string json) =>
        _all = GameData.ById(GameData.ReadList<VocationDef>(json), v => v.Id);

    /// <summary>La vocación; si los datos no la traen, una sin ganancias con su nombre.</summary>
    public static VocationDef Get(Vocation vocation) =>
        _all.TryGetValue(vocation, out VocationDef def) ? def : new VocationDef { Id = vocation, Name = vocation.ToString() };

    /// <summary>La vocación por su nombre en clave ("knight"), o null si no hay ninguna así.</summary>
    public static Vocation? Parse(string id)
    {
        foreach (Vocation v in Enum.GetValues<Vocation>())
            if (string.Equals(v.ToString(), id, StringComparison.OrdinalIgnoreCase))
                return v;
        return null;
    }

    public static string SkillName(Skill skill) => skill switch
    {
        Skill.Fist => "Puños",
        Skill.Club => "Maza",
        Skill.Sword => "Espada",
        Skill.Axe => "Hacha",
        Skill.Distance => "Distancia",
        Skill.Shielding => "Escudo",
        _ => "Pesca",
    };
}
