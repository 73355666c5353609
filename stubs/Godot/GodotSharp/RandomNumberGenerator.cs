namespace Godot;

public partial class RandomNumberGenerator : RefCounted
{
    public ulong Seed { get; set; }
    public float Randf() => default;
    public float RandfRange(float from, float to) => default;
    public int RandiRange(int from, int to) => default;
}
