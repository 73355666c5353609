namespace Godot;

public partial class AudioStreamGenerator : AudioStream
{
    public float BufferLength { get; set; }
    public float MixRate { get; set; }
}
