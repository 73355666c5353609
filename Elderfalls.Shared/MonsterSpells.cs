using System;
using System.Collections.Generic;

namespace Elderfalls.Shared;

/// <summary>
/// Las zonas de los hechizos y cómo viajan: las palabras de un hechizo de criatura son
/// "monstruo:tipo:elemento:x:y" y, en la onda, ":dirección" al final.
/// Las zonas reciben <c>blocked(x, y)</c>: si esa casilla para los hechizos.
/// </summary>
public static class MonsterSpells
{
    private const int WaveLength = 4;

    public static string Words(MonsterSpell spell, int x, int y, int direction) =>
        $"monstruo:{spell.Kind}:{spell.Element}:{x}:{y}" + (spell.Kind == "wave" ? $":{direction}" : "");

    /// <summary>La dirección recta (norte, este, sur u oeste) de una casilla hacia otra.</summary>
    public static int Facing(int fromX, int fromY, int toX, int toY)
    {
        int dx = toX - fromX, dy = toY - fromY;
        if (Math.Abs(dx) > Math.Abs(dy))
            return (int)(dx > 0 ? Direction.East : Direction.West);
        return (int)(dy < 0 ? Direction.North : Direction.South);
    }

    /// <summary>El abanico delante de (x, y): se abre con la distancia y no cruza muros.</summary>
    public static List<(int X, int Y)> Wave(Func<int, int, bool> blocked, int x, int y, int direction)
    {
        var (fx, fy) = Movement.Vector(direction);
        var tiles = new List<(int X, int Y)>();
        for (int d = 1; d <= WaveLength; d++)
            for (int k = -d / 2; k <= d / 2; k++)
            {
                int tx = x + fx * d - fy * k, ty = y + fy * d + fx * k;
                if (!blocked(tx, ty) && Combat.SightClear(blocked, x, y, tx, ty))
                    tiles.Add((tx, ty));
            }
        return tiles;
    }

    /// <summary>La bola alrededor de (x, y): un círculo de radio dos que no cruza muros.</summary>
    public static List<(int X, int Y)> Ball(Func<int, int, bool> blocked, int x, int y)
    {
        var tiles = new List<(int X, int Y)>();
        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++)
                if (dx * dx + dy * dy <= 5 && !blocked(x + dx, y + dy)
                    && Combat.SightClear(blocked, x, y, x + dx, y + dy))
                    tiles.Add((x + dx, y + dy));
        return tiles;
    }
}
