namespace Godot;

public partial class AudioStreamPlayer3D : Node3D
{
    public AudioStreamPlayer3D.AttenuationModelEnum AttenuationModel { get; set; }
    public StringName Bus { get; set; }
    public float MaxDistance { get; set; }
    public bool Playing { get; set; }
    public AudioStream Stream { get; set; }
    public float UnitSize { get; set; }
    public AudioStreamPlayback GetStreamPlayback() => default;
    public void Play(float fromPosition = 0f) { }

    public enum AttenuationModelEnum : long
    {
        InverseDistance = 0
    }
}
