using System;

namespace Elderfalls.Shared;

/// <summary>Las órdenes que entiende Eco, el ayudante, y lo que cura.</summary>
public static class Helpers
{
    public enum Order { None, Light, Heal, Attack, Follow }

    /// <summary>La orden de lo dicho (sin mirar mayúsculas ni espacios de los lados), o None.</summary>
    public static Order Parse(string text) => text.Trim().ToLowerInvariant() switch
    {
        "luz" or "light" => Order.Light,
        "curar" or "cura" or "heal" => Order.Heal,
        "atacar" or "ataca" or "attack" => Order.Attack,
        "sígueme" or "sigueme" or "follow" => Order.Follow,
        _ => Order.None,
    };

    /// <summary>Lo que cura: una cuarta parte de la vida máxima.</summary>
    public static int HealAmount(int maxHealth) => maxHealth / 4;

    /// <summary>Lo que dice mientras se recupera.</summary>
    public static string Wait(double seconds) => $"Aún no puedo: dame {(int)Math.Ceiling(seconds)} s.";
}
