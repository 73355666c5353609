namespace Godot;

/// <summary>
/// Only Yxz is declared in this stub; Godot's EulerOrder also has the other five axis orders.
/// </summary>
public enum EulerOrder : long
{
    Yxz = 2,
}
