/*
 * Declares three wall styles as a private enum nested in World.
 */
using Godot;

namespace JuegoMmo;

public partial class World : Node3D
{
    private enum WallStyle
    {
        Brick,
        Ashlar,
        Plaster,
    }
}
