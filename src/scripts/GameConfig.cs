using Godot;

namespace JuegoMmo;

/// <summary>
/// Tile (2, 5) maps to (2.5, 0, 5.5), the tile centre.
/// </summary>
public static class GameConfig
{
    public const float StepDuration = 0.3f;

    /// Tile de la rejilla lógico a posición del mundo 3D (Y=0, suelo).
    public static Vector3 TileToWorld(Vector2I tile) => new(tile.X + 0.5f, 0f, tile.Y + 0.5f);
}
