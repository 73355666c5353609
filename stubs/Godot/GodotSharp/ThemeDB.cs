namespace Godot;

public static partial class ThemeDB
{
    /// <summary>
    /// This is a SystemFont here, while Godot's default is its built-in font.
    /// </summary>
    public static Font FallbackFont { get; set; } = new SystemFont();
}
