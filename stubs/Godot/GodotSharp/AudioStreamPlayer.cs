namespace Godot;

public partial class AudioStreamPlayer : Node
{
    public StringName Bus { get; set; }
    public float PitchScale { get; set; }
    public bool Playing { get; set; }
    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }
    public AudioStreamPlayback GetStreamPlayback() => default;
    public void Play(float fromPosition = 0f) { }
    public void Stop() { }
}
