using System;
using Elderfalls.Shared.Map;

namespace Elderfalls.Shared;

/// <summary>
/// Cómo se anda: la velocidad del jugador y lo que dura cada paso. Las direcciones son las
/// de <see cref="Direction"/> como número; <c>blocked(x, y)</c> dice si esa casilla no se pisa.
/// </summary>
public static class Movement
{
    /// <summary>La velocidad del jugador: 220 más 2 por nivel; con rapidez, el doble.</summary>
    public static int PlayerSpeed(int level, bool haste) => (220 + 2 * (level - 1)) * (haste ? 2 : 1);

    /// <summary>
    /// Los segundos de un paso: lo que cuesta el suelo (100 es lo normal) entre la velocidad.
    /// En diagonal, el doble.
    /// </summary>
    public static double StepSeconds(int groundCost, int speed, bool diagonal) =>
        (double)groundCost / speed * (diagonal ? 2 : 1);

    /// <summary>Los segundos de un paso desde ese suelo: los caminos van más deprisa y lo blando o espeso, más despacio.</summary>
    public static double StepSeconds(Ground g, int speed, bool diag) => StepSeconds(g switch
    {
        Ground.Path or Ground.Road or Ground.Plaza or Ground.PavedStone or Ground.Cobble or Ground.Flagstone => 80,
        Ground.Tallgrass or Ground.Sand or Ground.Desert or Ground.Snow or Ground.Swamp or Ground.Slime => 140,
        _ => 100,
    }, speed, diag);

    /// <summary>Un paso en diagonal no corta esquinas: las dos casillas de los lados han de estar libres.</summary>
    public static bool DiagonalClear(Func<int, int, bool> blocked, int x, int y, int direction)
    {
        if (!IsDiagonal(direction)) return true;
        var (dx, dy) = Protocol.DirVector(direction);
        return !blocked(x + dx, y) && !blocked(x, y + dy);
    }

    /// <summary>Lo mismo sobre el mapa, en la planta f: las casillas de los lados han de ser suelo pisable.</summary>
    public static bool DiagonalClear(WorldMap m, int x, int y, int d, int f) =>
        DiagonalClear((bx, by) => !m.IsFloor(bx, by, f), x, y, d);

    public static bool IsDiagonal(int direction) => direction >= (int)Direction.NorthEast;

    /// <summary>La dirección de un paso (cada eje, su signo); null si no se mueve.</summary>
    public static int? DirOf(int dx, int dy) => (Math.Sign(dx), Math.Sign(dy)) switch
    {
        (0, -1) => (int)Direction.North,
        (1, 0) => (int)Direction.East,
        (0, 1) => (int)Direction.South,
        (-1, 0) => (int)Direction.West,
        (1, -1) => (int)Direction.NorthEast,
        (1, 1) => (int)Direction.SouthEast,
        (-1, 1) => (int)Direction.SouthWest,
        (-1, -1) => (int)Direction.NorthWest,
        _ => null,
    };

    /// <summary>Cuántos pasos hay de una casilla a otra (la diagonal cuenta uno).</summary>
    internal static int Steps(int x0, int y0, int x1, int y1) => Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));

    /// <summary>Si (x1, y1, l1) está al alcance de la mano desde (x0, y0, l0): la misma planta y al lado.</summary>
    internal static bool Beside(int x0, int y0, int l0, int x1, int y1, int l1) => l0 == l1 && Steps(x0, y0, x1, y1) <= 1;
}
