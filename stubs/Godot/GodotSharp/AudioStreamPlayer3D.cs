namespace Godot;

public partial class AudioStreamPlayer3D : Node3D
{
    private AudioStreamPlayback _playback;

    public AudioStreamPlayer3D.AttenuationModelEnum AttenuationModel { get; set; }
    public StringName Bus { get; set; }
    public float MaxDistance { get; set; }
    public bool Playing { get; set; }
    public AudioStream Stream { get; set; }
    public float UnitSize { get; set; }
    /// <summary>The playback started by Play: a generator's buffer for an AudioStreamGenerator, else none.</summary>
    public AudioStreamPlayback GetStreamPlayback() => _playback;
    /// <summary>
    /// fromPosition is ignored in this stub; Godot seeks to it.
    /// </summary>
    public void Play(float fromPosition = 0f) { _playback = (Stream as AudioStreamGenerator)?.InstantiatePlayback(); Playing = true; }

    public enum AttenuationModelEnum : long
    {
        InverseDistance = 0
    }
}
