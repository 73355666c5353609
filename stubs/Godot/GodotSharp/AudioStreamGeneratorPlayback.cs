namespace Godot;

public partial class AudioStreamGeneratorPlayback : AudioStreamPlaybackResampled
{
    public int GetFramesAvailable() => default;
    public bool PushFrame(Vector2 frame) => default;
}
