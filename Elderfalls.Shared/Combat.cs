using System;

namespace Elderfalls.Shared;

/// <summary>
/// Las cuentas del combate: golpes, defensa, armadura, disparos, hechizos y lo que se
/// pierde al morir. Los modos: ataque ×1,2 y defensa ×0,6; equilibrio ×1; defensa ×0,6 y ×1,8.
/// </summary>
public static class Combat
{
    /// <summary>El golpe de una arma cuerpo a cuerpo: de 0 al máximo que dan habilidad y ataque.</summary>
    public static int MeleeDamage(int skill, int attack, FightMode mode, Random rng) =>
        rng.Next(0, MaxHit(skill, attack, AttackFactor(mode)) + 1);

    /// <summary>El disparo de un arma a distancia; la magia de una varita no depende de la habilidad.</summary>
    public static int RangedDamage(ItemDef weapon, int distanceSkill, FightMode mode, Random rng)
    {
        if (weapon.IsMagic)
            return rng.Next(weapon.Attack / 2, weapon.Attack + 1);
        return MeleeDamage(distanceSkill, weapon.Attack, mode, rng);
    }

    /// <summary>Lo que para la defensa: entre la mitad y el máximo que dan habilidad y defensa.</summary>
    public static int DefenseRoll(int skill, int defense, FightMode mode, Random rng)
    {
        int max = MaxHit(skill, defense, DefenseFactor(mode));
        return rng.Next(max / 2, max + 1);
    }

    /// <summary>Lo que para la armadura: entre la mitad y toda.</summary>
    public static int ArmorRoll(int armor, Random rng) => armor <= 0 ? 0 : rng.Next(armor / 2, armor + 1);

    /// <summary>
    /// Lo que cura o hiere un hechizo: su base más nivel/5 y nivel mágico×3, ± su variación,
    /// y de eso el tanto por ciento dado.
    /// </summary>
    public static int SpellValue(int level, int magicLevel, int baseValue, int variation, Random rng, int percent)
    {
        int value = baseValue + level / 5 + magicLevel * 3 + rng.Next(-variation, variation + 1);
        return Math.Max(0, value) * percent / 100;
    }

    /// <summary>La habilidad que entrena un arma; sin arma, los puños.</summary>
    public static Skill WeaponSkill(ItemDef weapon) => weapon?.Kind switch
    {
        "sword" => Skill.Sword,
        "axe" => Skill.Axe,
        "club" => Skill.Club,
        _ when weapon?.IsRanged == true => Skill.Distance,
        _ => Skill.Fist,
    };

    /// <summary>
    /// La parte de la experiencia que se pierde al morir: un 10 % hasta el nivel 24; después,
    /// (nivel+50)/100 × 50 × (nivel² − 5·nivel + 8) puntos.
    /// </summary>
    public static double DeathLossPercent(int level, long experience)
    {
        if (level < 24) return 0.1;
        double points = (level + 50) / 100.0 * 50 * ((double)level * level - 5 * level + 8);
        return points / experience;
    }

    /// <summary>Si desde una casilla se alcanza otra a como mucho range casillas sin muros en medio.</summary>
    public static bool CanShoot(Func<int, int, bool> blocked, int fromX, int fromY, int toX, int toY, int range) =>
        Math.Max(Math.Abs(toX - fromX), Math.Abs(toY - fromY)) <= range
        && SightClear(blocked, fromX, fromY, toX, toY);

    /// <summary>Si la recta entre dos casillas no pasa por ninguna que pare (sin contar los extremos).</summary>
    internal static bool SightClear(Func<int, int, bool> blocked, int x0, int y0, int x1, int y1)
    {
        int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
        int err = dx + dy, x = x0, y = y0;
        while (x != x1 || y != y1)
        {
            if ((x != x0 || y != y0) && blocked(x, y)) return false;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x += sx; }
            if (e2 <= dx) { err += dx; y += sy; }
        }
        return true;
    }

    private static int MaxHit(int skill, int value, double factor) =>
        (int)Math.Ceiling((skill * value / 20.0 + value / 2.0) * factor);

    private static double AttackFactor(FightMode mode) => mode switch
    {
        FightMode.Offensive => 1.2,
        FightMode.Defensive => 0.6,
        _ => 1.0,
    };

    private static double DefenseFactor(FightMode mode) => mode switch
    {
        FightMode.Offensive => 0.6,
        FightMode.Defensive => 1.8,
        _ => 1.0,
    };
}
