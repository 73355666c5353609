namespace Godot;

public partial struct Color
{
    public Color(Color c, float a = 1f) { }
    public Color(float r, float g, float b, float a = 1f) { }
    public Color(string code) { }
    public Color(uint rgba) { }
    public Color(ulong rgba) { }
    public float A;
    public float B;
    public float G;
    public float R;
    public int B8 { get; set; }
    public int G8 { get; set; }
    public int R8 { get; set; }
    public Color Darkened(float amount) => default;
    public static Color FromHtml(System.ReadOnlySpan<char> rgba) => default;
    public Color Lerp(Color to, float weight) => default;
    public Color Lightened(float amount) => default;
    public string ToHtml(bool includeAlpha = true) => default;
    public static bool operator ==(Color left, Color right) => default;
    public static Color operator *(Color color, float scale) => default;
    public static Color operator *(Color left, Color right) => default;
    public static bool operator !=(Color a, Color b) => !(a == b);
}
