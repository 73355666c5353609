using System;

namespace Elderfalls.Shared;

/// <summary>
/// El atuendo: un color de la paleta para cada una de sus cuatro partes, empaquetados en
/// un número. La paleta es la rejilla de siempre: 19 tonos (el primero, grises) por 7
/// saturaciones y brillos.
/// </summary>
public static class Look
{
    private const int Hues = 19, Shades = 7;

    public static string[] PartNames { get; } = { "Cabeza", "Principal", "Secundario", "Detalle" };

    /// <summary>Los colores (r, g, b de 0 a 1), fila a fila.</summary>
    public static (float R, float G, float B)[] Palette { get; } = BuildPalette();

    public static int Default { get; } = Pack(78, 69, 58, 76);

    public static int Pack(int head, int primary, int secondary, int detail) =>
        ((head * Palette.Length + primary) * Palette.Length + secondary) * Palette.Length + detail;

    /// <summary>Si el número es un atuendo de esta paleta.</summary>
    public static bool IsValid(int look) => look >= 0 && look < Palette.Length * Palette.Length * Palette.Length * Palette.Length;

    /// <summary>Las cuatro partes de un atuendo; uno que no vale da las del de siempre.</summary>
    public static int[] Unpack(int look)
    {
        if (!IsValid(look)) look = Default;
        var parts = new int[4];
        for (int i = 3; i >= 0; i--)
        {
            parts[i] = look % Palette.Length;
            look /= Palette.Length;
        }
        return parts;
    }

    /// <summary>El color de la paleta más parecido.</summary>
    public static int Nearest(float r, float g, float b)
    {
        int best = 0;
        float bestGap = float.MaxValue;
        for (int i = 0; i < Palette.Length; i++)
        {
            var (pr, pg, pb) = Palette[i];
            float gap = (pr - r) * (pr - r) + (pg - g) * (pg - g) + (pb - b) * (pb - b);
            if (gap < bestGap) { best = i; bestGap = gap; }
        }
        return best;
    }

    // Tono, saturación e intensidad de cada casilla, pasados a rgb.
    private static (float, float, float)[] BuildPalette()
    {
        float[] saturation = { 0.25f, 0.25f, 0.5f, 0.667f, 1f, 1f, 1f };
        float[] intensity = { 1f, 0.75f, 0.75f, 0.75f, 1f, 0.75f, 0.5f };
        var palette = new (float, float, float)[Hues * Shades];
        for (int i = 0; i < palette.Length; i++)
        {
            int hue = i % Hues, row = i / Hues;
            if (hue == 0)
            {
                float grey = 1f - (float)row / Shades;
                palette[i] = (grey, grey, grey);
                continue;
            }
            palette[i] = FromHsi(hue / (Hues - 1f), saturation[row], intensity[row]);
        }
        return palette;
    }

    private static (float, float, float) FromHsi(float h, float s, float v)
    {
        int sector = Math.Min((int)(h * 6), 5);
        float low = v * (1 - s), f = h * 6 - sector;
        float rise = low + (v - low) * f, fall = v - (v - low) * f;
        return sector switch
        {
            0 => (v, rise, low),
            1 => (fall, v, low),
            2 => (low, v, rise),
            3 => (low, fall, v),
            4 => (rise, low, v),
            _ => (v, low, fall),
        };
    }
}
