using System;
using Elderfalls.Shared.Map;

namespace Elderfalls.Shared;

/// <summary>Salir del juego: no en combate; en una zona protegida, al momento; fuera, tras una cuenta atrás.</summary>
public static class Logout
{
    /// <summary>Por qué no se puede salir aún (hasta combatUntil se está en combate), o null.</summary>
    public static string Blocked(double now, double combatUntil) =>
        now < combatUntil ? $"Estás en combate: podrás salir en {Math.Ceiling(combatUntil - now)} s." : null;

    /// <summary>Dentro de un edificio se está a salvo y se sale al momento.</summary>
    public static bool ProtectionZone(WorldMap map, int x, int y, int level) => map.IsBuilding(x, y, level);

    /// <summary>Los segundos que se anuncian en la cuenta atrás: cada cinco y los tres últimos.</summary>
    public static bool Announce(int secondsLeft) => secondsLeft % 5 == 0 || secondsLeft <= 3;
}
