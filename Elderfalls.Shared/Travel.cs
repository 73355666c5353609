namespace Elderfalls.Shared;

/// <summary>Los viajes entre ciudades: el barco, que cambia el hogar, y las runas, que no.</summary>
public static class Travel
{
    /// <summary>Null si se puede embarcar hacia dest; si no, por qué.</summary>
    public static string CanBoard(string dest, string home, int level, Vocation vocation)
    {
        if (Cities.Get(dest) is not { } city) return "Ningún barco va allí.";
        if (dest == home) return $"Ya vives en {city.Name}.";
        if (level < city.MinLevel) return $"Para viajar a {city.Name} necesitas nivel {city.MinLevel}.";
        if (city.NeedsVocation && vocation == Vocation.None) return $"Para viajar a {city.Name} necesitas una vocación.";
        return null;
    }

    /// <summary>Null si las runas llevan a dest; solo llevan a otra ciudad que la propia.</summary>
    public static string CanRune(string dest, string home)
    {
        if (Cities.Get(dest) is not { } city) return "Las runas no conocen ese lugar.";
        if (dest == home) return $"Ya vives en {city.Name}: las runas solo llevan a otras ciudades.";
        return null;
    }
}
