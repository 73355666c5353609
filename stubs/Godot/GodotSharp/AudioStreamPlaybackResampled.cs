namespace Godot;

public partial class AudioStreamPlaybackResampled : AudioStreamPlayback
{
}
