using System.Collections.Generic;

namespace Elderfalls.Shared;

/// <summary>El bestiario y la experiencia de cada nivel.</summary>
public static class Rules
{
    private static Dictionary<string, MonsterType> _monsters = new();

    /// <summary>Las criaturas por su tipo ("rat", "goblin"...).</summary>
    public static IReadOnlyDictionary<string, MonsterType> Monsters => _monsters;

    internal static void Load(string json) =>
        _monsters = GameData.ById(GameData.ReadList<MonsterType>(json), m => m.Kind);

    /// <summary>La experiencia total con la que se llega a un nivel: 0, 100, 200, 400, 800...</summary>
    public static long ExperienceForLevel(int level)
    {
        long l = level;
        return 50 * (l - 1) * (l * l - 5 * l + 12) / 3;
    }
}
