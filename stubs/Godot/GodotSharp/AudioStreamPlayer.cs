namespace Godot;

public partial class AudioStreamPlayer : Node
{
    private AudioStreamPlayback _playback;

    public StringName Bus { get; set; }
    public float PitchScale { get; set; }
    public bool Playing { get; set; }
    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }
    /// <summary>The playback started by Play: a generator's buffer for an AudioStreamGenerator, else none.</summary>
    public AudioStreamPlayback GetStreamPlayback() => _playback;
    public void Play(float fromPosition = 0f) { _playback = (Stream as AudioStreamGenerator)?.InstantiatePlayback(); Playing = true; }
    public void Stop() { _playback = null; Playing = false; }

    // ---- engine side ----

    /// <summary>A microphone stream playing brings the microphone's sound to the player's bus.</summary>
    internal override void InternalProcess(double delta)
    {
        if (Playing && Stream is AudioStreamMicrophone) Microphone.Hear(Bus, delta);
    }
}
