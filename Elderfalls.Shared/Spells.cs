using System;
using System.Collections.Generic;
using System.Linq;

namespace Elderfalls.Shared;

/// <summary>El libro de hechizos.</summary>
public static class Spells
{
    private static List<SpellDef> _all = new();

    public static IReadOnlyList<SpellDef> All => _all;

    internal static void Load(string json) => _all = GameData.ReadList<SpellDef>(json);

    /// <summary>El hechizo de esas palabras (sin mirar mayúsculas ni espacios de los lados), o null.</summary>
    public static SpellDef Find(string words)
    {
        string said = words.Trim();
        return _all.FirstOrDefault(s => string.Equals(s.Words, said, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>null si se puede lanzar; si no, por qué: vocación, nivel o maná, en ese orden.</summary>
    public static string CanCast(SpellDef spell, int level, Vocation vocation, int mana)
    {
        if (spell.Vocations.Length > 0 && !spell.Vocations.Contains(vocation))
            return "Solo para " + string.Join(" o ", spell.Vocations.Select(v => Vocations.Get(v).Name.ToLowerInvariant())) + ".";
        if (level < spell.Level)
            return $"Necesitas nivel {spell.Level} para este hechizo.";
        if (mana < spell.Mana)
            return "No tienes suficiente maná.";
        return null;
    }
}
