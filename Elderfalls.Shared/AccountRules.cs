using System;
using System.Linq;
using System.Text;

namespace Elderfalls.Shared;

/// <summary>Las reglas de las cuentas: el número, la contraseña y el nombre del personaje.</summary>
public static class AccountRules
{
    private const int MinPassword = 8;
    private const int MinName = 3;
    private const int MaxName = 20;     // lo que deja escribir el menú

    /// <summary>El número de cuenta escrito (de 6 a 10 cifras, sin empezar por 0), o null si no lo es.</summary>
    public static long? ParseNumber(string text)
    {
        text = text?.Trim() ?? "";
        if (text.Length < 6 || text.Length > 10 || text[0] == '0' || !text.All(char.IsAsciiDigit))
            return null;
        return long.Parse(text);
    }

    /// <summary>El número de cuenta en grupos de tres cifras, para leerlo y apuntarlo: 1 234 567.</summary>
    public static string Format(long number)
    {
        string digits = number.ToString();
        var text = new StringBuilder();
        for (int i = 0; i < digits.Length; i++)
        {
            if (i > 0 && (digits.Length - i) % 3 == 0) text.Append(' ');
            text.Append(digits[i]);
        }
        return text.ToString();
    }

    /// <summary>Un número de cuenta válido al azar, de 7 cifras.</summary>
    public static long RandomNumber(Random random) => random.NextInt64(1_000_000, 10_000_000);

    /// <summary>Qué le falta a la contraseña, o null si vale.</summary>
    public static string CheckPassword(string password) =>
        (password?.Length ?? 0) < MinPassword ? $"La contraseña debe tener al menos {MinPassword} caracteres." : null;

    /// <summary>El nombre como se guarda: sin espacios de más y cada palabra con mayúscula inicial.</summary>
    public static string NormalizeName(string name)
    {
        var words = (name ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant());
        return string.Join(' ', words);
    }

    /// <summary>Qué falla en un nombre ya normalizado, o null si vale.</summary>
    public static string CheckName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return "Escribe el nombre de tu personaje.";
        if (name.Length < MinName || name.Length > MaxName)
            return $"El nombre debe tener de {MinName} a {MaxName} caracteres.";
        if (!name.All(c => char.IsLetter(c) || c == ' '))
            return "El nombre solo puede llevar letras y espacios.";
        return null;
    }
}
