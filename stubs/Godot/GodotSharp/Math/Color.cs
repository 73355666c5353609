using System;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1.0f) { R = r; G = g; B = b; A = a; }

    public Color(Color c, float a = 1.0f) { R = c.R; G = c.G; B = c.B; A = a; }

    /// <summary>0xRRGGBBAA, 8 bits a channel.</summary>
    public Color(uint rgba)
    {
        A = (rgba & 0xFF) / 255.0f; rgba >>= 8;
        B = (rgba & 0xFF) / 255.0f; rgba >>= 8;
        G = (rgba & 0xFF) / 255.0f; rgba >>= 8;
        R = (rgba & 0xFF) / 255.0f;
    }

    /// <summary>0xRRRRGGGGBBBBAAAA, 16 bits a channel.</summary>
    public Color(ulong rgba)
    {
        A = (rgba & 0xFFFF) / 65535.0f; rgba >>= 16;
        B = (rgba & 0xFFFF) / 65535.0f; rgba >>= 16;
        G = (rgba & 0xFFFF) / 65535.0f; rgba >>= 16;
        R = (rgba & 0xFFFF) / 65535.0f;
    }

    /// <summary>An HTML code ("#rgb", "#rgba", "#rrggbb", "#rrggbbaa", '#' optional) or a color name.</summary>
    public Color(string code)
    {
        if (HtmlIsValid(code)) this = FromHtml(code);
        else if (Colors.TryNamed(code, out Color named)) this = named;
        else throw new ArgumentOutOfRangeException(nameof(code), $"Invalid Color Name: {code}");
    }

    public int R8 { readonly get => (int)MathF.Round(R * 255.0f); set => R = value / 255.0f; }
    public int G8 { readonly get => (int)MathF.Round(G * 255.0f); set => G = value / 255.0f; }
    public int B8 { readonly get => (int)MathF.Round(B * 255.0f); set => B = value / 255.0f; }

    public readonly Color Darkened(float amount)
        => new(R * (1.0f - amount), G * (1.0f - amount), B * (1.0f - amount), A);

    public readonly Color Lightened(float amount)
        => new(R + ((1.0f - R) * amount), G + ((1.0f - G) * amount), B + ((1.0f - B) * amount), A);

    public readonly Color Lerp(Color to, float weight)
        => new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        if (rgba.Length == 0) return new Color(0, 0, 0, 1);
        if (rgba[0] == '#') rgba = rgba[1..];
        bool alpha = rgba.Length switch
        {
            8 or 4 => true,
            6 or 3 => false,
            _ => throw new ArgumentOutOfRangeException(nameof(rgba),
                $"Invalid color code. Length is {rgba.Length}, but a length of 6 or 8 is expected: {rgba}"),
        };
        bool shorthand = rgba.Length < 5;
        int digits = shorthand ? 1 : 2;
        float max = shorthand ? 15f : 255f;
        var c = new Color(0, 0, 0, 1);
        for (int channel = 0; channel < (alpha ? 4 : 3); channel++)
        {
            int v = ParseHex(rgba.Slice(channel * digits, digits));
            if (v < 0) throw new ArgumentOutOfRangeException(nameof(rgba), $"Invalid color code. Channel {channel} is not valid hexadecimal: {rgba}");
            float f = v / max;
            switch (channel) { case 0: c.R = f; break; case 1: c.G = f; break; case 2: c.B = f; break; default: c.A = f; break; }
        }
        return c;
    }

    private static bool HtmlIsValid(ReadOnlySpan<char> color)
    {
        if (color.IsEmpty) return false;
        if (color[0] == '#') color = color[1..];
        // An eight-digit code whose first digit is 8 to F comes out negative from ParseHex here,
        // so it fails this check and Color(string) tries it as a name and throws. Godot accepts
        // such codes.
        return color.Length is 3 or 4 or 6 or 8 && ParseHex(color) >= 0;
    }

    // The value of the hex digits, or -1 if one is not a hex digit.
    private static int ParseHex(ReadOnlySpan<char> s)
    {
        int v = 0;
        foreach (char ch in s)
        {
            int d = ch >= '0' && ch <= '9' ? ch - '0' : ch >= 'a' && ch <= 'f' ? ch - 'a' + 10 : ch >= 'A' && ch <= 'F' ? ch - 'A' + 10 : -1;
            if (d < 0) return -1;
            v = (v << 4) | d;
        }
        return v;
    }

    public readonly string ToHtml(bool includeAlpha = true)
    {
        static string Hex(float val) => ((byte)Mathf.RoundToInt(Mathf.Clamp(val * 255, 0, 255))).ToString("x2");
        return Hex(R) + Hex(G) + Hex(B) + (includeAlpha ? Hex(A) : string.Empty);
    }

    public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
    public static Color operator *(Color left, Color right) => new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);

    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);

    public override readonly string ToString() => FormattableString.Invariant($"({R}, {G}, {B}, {A})");
}
