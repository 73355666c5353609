namespace Godot;

public partial class RandomNumberGenerator : RefCounted
{
    private ulong _seed = (ulong)System.Random.Shared.NextInt64();
    private System.Random _random;
    /// <summary>
    /// A seed gives System.Random's sequence, not Godot's PCG32 one.
    /// </summary>
    private System.Random Rng => _random ??= new System.Random(unchecked((int)(_seed ^ (_seed >> 32))));

    public ulong Seed { get => _seed; set { _seed = value; _random = null; } }
    public float Randf() => Rng.NextSingle();
    public float RandfRange(float from, float to) => from + (to - from) * Rng.NextSingle();
    public int RandiRange(int from, int to) => (int)Rng.NextInt64(System.Math.Min(from, to), (long)System.Math.Max(from, to) + 1);
}
