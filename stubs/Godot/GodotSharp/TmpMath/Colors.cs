namespace Godot;

public static partial class Colors
{
    public static Color Black { get; }
    public static Color Transparent { get; }
    public static Color White { get; }
    public static Color Yellow { get; }
}
