namespace Godot;

public partial class AudioStreamGenerator : AudioStream
{
    public float BufferLength { get; set; } = 0.5f;
    public float MixRate { get; set; } = 44100f;

    /// <summary>The playback an AudioStreamPlayer hands out for this stream (its GetStreamPlayback): a buffer of
    /// MixRate × BufferLength frames, drained in real time at MixRate.</summary>
    internal AudioStreamGeneratorPlayback InstantiatePlayback() => new() { Generator = this };
}
