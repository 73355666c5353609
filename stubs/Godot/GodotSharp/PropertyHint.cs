namespace Godot;

/// <summary>
/// Only None here, while the engine's enum has many hints.
/// </summary>
public enum PropertyHint : long
{
    None = 0
}
