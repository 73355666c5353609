using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared.Map;

namespace Elderfalls.Shared;

/// <summary>Las puertas de las casas: cuál hay en una casilla y quién pasa o abre una privada.</summary>
public static class Doors
{
    /// La casa cuya puerta está en la casilla.
    public static HouseDef DoorAt(WorldMap map, int x, int y, int level) =>
        map.Houses.FirstOrDefault(h => h.Level == level && h.DoorX == x && h.DoorY == y);

    /// La casa privada cuya puerta está en la casilla.
    public static HouseDef PrivateDoorAt(WorldMap map, int x, int y, int level) =>
        DoorAt(map, x, y, level) is { Private: true } h ? h : null;

    /// <summary>Por una puerta privada pasa quien tiene permiso, si está abierta.</summary>
    public static bool MayPass(HouseDef house, HouseAccess access, string name, bool open) =>
        open && access?.Allows(name) == true;

    /// <summary>Null si <paramref name="name"/>, de pie en (x, y, level), puede abrir la puerta;
    /// si no, por qué.</summary>
    public static string CanOpen(HouseDef house, HouseAccess access, string name, int x, int y, int level)
    {
        // Checked before distance, so an uninvited player gets this message wherever they stand. A
        // null access counts as uninvited.
        if (access?.Allows(name) != true) return "No estás invitado.";
        // Same floor, and on the door tile or any of the eight around it, diagonals included.
        if (level != house.Level || Math.Max(Math.Abs(x - house.DoorX), Math.Abs(y - house.DoorY)) > 1)
            return "Está demasiado lejos.";
        return null;
    }
}

/// <summary>Quién entra en una casa: su dueño y sus invitados.</summary>
public sealed class HouseAccess
{
    public string Owner { get; init; }
    public List<string> Guests { get; init; } = new();

    /// <summary>
    /// Exact, case-sensitive string match against the owner and each guest.
    /// </summary>
    public bool Allows(string name) => name == Owner || Guests.Contains(name);
}
