using System;
using System.Collections.Generic;

namespace Elderfalls.Shared.Map;

public sealed partial class WorldMap
{
    // Las ocho direcciones en el orden de Direction: N, E, S, O, NE, SE, SO, NO (el norte es -y).
    private static readonly (int X, int Y)[] Steps =
        [(0, -1), (1, 0), (0, 1), (-1, 0), (1, -1), (1, 1), (-1, 1), (-1, -1)];

    // ------------------------------------------------------------ escaleras ---

    /// <summary>Rehace el índice de <see cref="Stairs"/> por casilla tras cambiar la lista.</summary>
    public void ReindexStairs()
    {
        _stairIndex.Clear();
        foreach (var s in Stairs) _stairIndex[(s.X, s.Y, s.Level)] = s;
    }

    public StairDef StairAt(int x, int y, int level) => _stairIndex.GetValueOrDefault((x, y, level));

    /// <summary>La planta a la que lleva la casilla (bajando al pisarla, subiendo al pisarla
    /// o trepando), o null si no lleva a ninguna que exista.</summary>
    public int? StairsTarget(int x, int y, int level)
    {
        int? to = ObstacleAt(x, y, level) switch
        {
            Obstacle.Stairs or Obstacle.StairsDown => level - 1,
            Obstacle.StairsUp or Obstacle.ClimbWall => level + 1,
            _ => null,
        };
        return to is { } t && HasLevel(t) ? t : null;
    }

    /// Se sube trepando (escala, soga): se usa, no se pisa.
    public bool IsClimb(int x, int y, int level) => ObstacleAt(x, y, level) == Obstacle.ClimbWall;

    /// <summary>Dónde se llega tras pisar la escalera caminando en <paramref name="direction"/>:
    /// una casilla más allá en la otra planta, o la más cercana libre.</summary>
    public (int, int, int)? StairsArrival(int x, int y, int level, int direction, Func<int, int, int, bool> walkable)
    {
        if (StairsTarget(x, y, level) is not { } to) return null;
        var (dx, dy) = Steps[direction];
        return Arrival(x, y, to, (x + dx, y + dy), walkable);
    }

    /// <summary>Dónde se llega al trepar desde la casilla: la misma casilla arriba o la de al
    /// lado, empezando por hacia donde mira la escala.</summary>
    public (int, int, int)? ClimbArrival(int x, int y, int level, Func<int, int, int, bool> walkable)
    {
        if (!IsClimb(x, y, level) || StairsTarget(x, y, level) is not { } to) return null;
        var (dx, dy) = Steps[StairAt(x, y, level)?.Facing ?? 0];
        return Arrival(x, y, to, (x, y), walkable, (x + dx, y + dy));
    }

    // La primera casilla libre de la planta de llegada que no sea a su vez un paso de planta.
    private (int, int, int)? Arrival(int x, int y, int to, (int X, int Y) first, Func<int, int, int, bool> walkable,
        (int X, int Y)? second = null)
    {
        var candidates = new List<(int X, int Y)> { first };
        if (second is { } s) candidates.Add(s);
        candidates.Add((x, y));
        foreach (var (dx, dy) in Steps) candidates.Add((x + dx, y + dy));
        foreach (var (cx, cy) in candidates)
            if (IsFloor(cx, cy, to) && StairsTarget(cx, cy, to) is null && walkable(cx, cy, to))
                return (cx, cy, to);
        return null;
    }

    // -------------------------------------------------------------- caminos ---

    /// <summary>La casilla libre más cercana (por anillos) donde se puede estar y que
    /// <paramref name="free"/> acepta; la misma casilla si no hay ninguna.</summary>
    public (int, int) FreeNear(int x, int y, Func<int, int, bool> free, int level)
    {
        for (var r = 0; r <= Math.Max(Width, Height); r++)
            for (var dy = -r; dy <= r; dy++)
                for (var dx = -r; dx <= r; dx += Math.Abs(dy) == r ? 1 : 2 * r)   // solo el anillo: de las filas de dentro, sus dos extremos
                {
                    int cx = x + dx, cy = y + dy;
                    if (IsFloor(cx, cy, level) && free(cx, cy)) return (cx, cy);
                }
        return (x, y);
    }

    /// <summary>El camino de una casilla a otra como lista de direcciones (en el orden de
    /// Direction), o null si no lo hay. Rodea lo que no se pisa, lo que <paramref name="passable"/>
    /// rechaza y los pasos de planta; con <paramref name="beside"/> acaba al lado del destino.</summary>
    public List<int> FindPath(int fromX, int fromY, int toX, int toY, Func<int, int, bool> passable,
        int maxNodes, int level, bool beside) =>
        Route(fromX, fromY, toX, toY, passable, level, beside, maxNodes, int.MaxValue);

    /// <summary>El primer paso para llegar al lado de (toX, toY) rodeando lo que estorba, sin
    /// alejarse más de <paramref name="maxDistance"/>; null si no hay o ya está al lado.</summary>
    public int? NextStep(int fromX, int fromY, int toX, int toY, Func<int, int, bool> passable,
        int maxDistance, int level)
    {
        var path = Route(fromX, fromY, toX, toY, passable, level, true, int.MaxValue, maxDistance);
        return path is { Count: > 0 } ? path[0] : null;
    }

    // A* en ocho direcciones (la diagonal cuesta más y no corta esquinas).
    private List<int> Route(int fromX, int fromY, int toX, int toY, Func<int, int, bool> passable,
        int level, bool beside, int maxNodes, int maxDistance)
    {
        bool Goal(int x, int y) => beside
            ? Math.Max(Math.Abs(x - toX), Math.Abs(y - toY)) <= 1 && (x != toX || y != toY)
            : x == toX && y == toY;
        int Guess(int x, int y)
        {
            int dx = Math.Abs(x - toX), dy = Math.Abs(y - toY);
            return 10 * Math.Max(dx, dy) + 4 * Math.Min(dx, dy);
        }

        if (Goal(fromX, fromY)) return [];
        var cost = new Dictionary<(int, int), int> { [(fromX, fromY)] = 0 };
        var came = new Dictionary<(int, int), int>();
        var done = new HashSet<(int, int)>();
        var open = new PriorityQueue<(int X, int Y), int>();
        open.Enqueue((fromX, fromY), Guess(fromX, fromY));
        while (open.TryDequeue(out var at, out _))
        {
            if (!done.Add(at)) continue;
            if (Goal(at.X, at.Y)) return Trace(came, at.X, at.Y, fromX, fromY);
            if (done.Count > maxNodes) return null;
            var here = cost[at];
            for (var d = 0; d < Steps.Length; d++)
            {
                var (dx, dy) = Steps[d];
                int nx = at.X + dx, ny = at.Y + dy;
                if (Math.Max(Math.Abs(nx - fromX), Math.Abs(ny - fromY)) > maxDistance) continue;
                if (!IsFloor(nx, ny, level) || !passable(nx, ny)) continue;
                // Los pasos de planta solo como destino: pisarlos cambia de planta.
                if (StairsTarget(nx, ny, level) is not null && (beside || nx != toX || ny != toY)) continue;
                if (dx != 0 && dy != 0 && (!IsFloor(at.X + dx, at.Y, level) || !IsFloor(at.X, at.Y + dy, level))) continue;
                var next = here + (dx != 0 && dy != 0 ? 14 : 10);
                if (cost.TryGetValue((nx, ny), out var known) && known <= next) continue;
                cost[(nx, ny)] = next;
                came[(nx, ny)] = d;
                open.Enqueue((nx, ny), next + Guess(nx, ny));
            }
        }
        return null;
    }

    private static List<int> Trace(Dictionary<(int, int), int> came, int x, int y, int fromX, int fromY)
    {
        var path = new List<int>();
        while (x != fromX || y != fromY)
        {
            var d = came[(x, y)];
            path.Add(d);
            x -= Steps[d].X;
            y -= Steps[d].Y;
        }
        path.Reverse();
        return path;
    }
}
