/*
 * There is no Fill member here, unlike Godot's enum, which has Fill = 3.
 */
namespace Godot;

public enum HorizontalAlignment : long
{
    Center = 1,
    Left = 0,
    Right = 2
}
