namespace Godot;

public partial class AnimationPlayer : AnimationMixer
{
    public string CurrentAnimation { get; set; }
    public float SpeedScale { get; set; }
    public bool IsPlaying() => default;
    public void Pause() { }
    public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1f, bool fromEnd = false) { }
    public void Seek(double seconds, bool update) { }
}
