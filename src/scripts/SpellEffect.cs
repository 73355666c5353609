using Godot;

namespace JuegoMmo;

/// <summary>One-shot spell / interaction effect helpers (cast burst, heal, etc.).</summary>
public static class SpellEffect
{
    /// <summary>
    /// This only forwards to Vfx.Burst, with a default radius of 0.8.
    /// </summary>
    public static void Spawn(Node parent, Vector3 position, Color color, float radius = 0.8f) => Vfx.Burst(parent, position, color, radius);
}
