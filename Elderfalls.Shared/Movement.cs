using System;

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

    /// <summary>Un paso en diagonal no corta esquinas: las dos casillas de los lados han de estar libres.</summary>
    public static bool DiagonalClear(Func<int, int, bool> blocked, int x, int y, int direction)
    {
        if (!IsDiagonal(direction)) return true;
        var (dx, dy) = Vector(direction);
        return !blocked(x + dx, y) && !blocked(x, y + dy);
    }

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

    /// <summary>El paso de una casilla en esa dirección; y crece hacia el sur.</summary>
    internal static (int X, int Y) Vector(int direction) => (Direction)direction switch
    {
        Direction.North => (0, -1),
        Direction.East => (1, 0),
        Direction.South => (0, 1),
        Direction.West => (-1, 0),
        Direction.NorthEast => (1, -1),
        Direction.SouthEast => (1, 1),
        Direction.SouthWest => (-1, 1),
        _ => (-1, -1),
    };
}
