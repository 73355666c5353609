using System;
using System.Linq;
using Elderfalls.Shared.Map;

namespace Elderfalls.Shared;

/// <summary>
/// Empujar: a una criatura o un objeto que se mueve, desde al lado, a una casilla vecina suya
/// que sea suelo y esté libre.
/// </summary>
public static class Push
{
    /// <summary>Null si desde (px, py) se puede empujar lo de (fromX, fromY) a (toX, toY); si no, por qué.</summary>
    public static string Check(WorldMap map, int level, int px, int py, int fromX, int fromY, int toX, int toY,
        Func<int, int, bool> occupied)
    {
        if (Movement.Steps(px, py, fromX, fromY) > 1) return "Está demasiado lejos.";
        if (Movement.Steps(fromX, fromY, toX, toY) != 1) return "Solo se empuja a una casilla de al lado.";
        if (!map.IsFloor(toX, toY, level) || occupied(toX, toY)) return "No hay sitio.";
        return null;
    }

    /// <summary>El objeto suelto de la casilla que se puede empujar, o null.</summary>
    public static PropDef MovableAt(WorldMap map, int x, int y, int level = 0) =>
        map.Props.FirstOrDefault(p => p.X == x && p.Y == y && p.Level == level && Furniture.Kind(p.Model)?.Movable == true);

    /// <summary>Lleva el objeto a (toX, toY) de su planta; devuelve el objeto ya movido.</summary>
    public static PropDef MoveProp(WorldMap map, PropDef prop, int toX, int toY)
    {
        PropDef moved = prop with { X = toX, Y = toY };
        map.Props[map.Props.IndexOf(prop)] = moved;
        map.RebuildBlocking();
        return moved;
    }
}
