namespace Godot;

public partial class AnimationPlayer : AnimationMixer
{
    private string _assigned = "";
    private bool _playing;
    private double _position, _speed = 1;

    /// <summary>The animation playing, "" when none plays; setting it plays that animation ("" stops).</summary>
    public string CurrentAnimation
    {
        get => _playing ? _assigned : "";
        set
        {
            if (string.IsNullOrEmpty(value)) { _playing = false; _position = 0; }
            else Play(value);
        }
    }
    public float SpeedScale { get; set; } = 1f;
    public bool IsPlaying() => _playing;
    public void Pause() => _playing = false;
    /// <summary>Plays the animation: from its start when it is another one or has ended, else on from where it is
    /// (no name: the current one).</summary>
    public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1f, bool fromEnd = false)
    {
        string anim = string.IsNullOrEmpty(name) ? _assigned : (string)name;
        if (anim.Length == 0) return;
        if (!HasAnimation(anim)) { Runtime.PrintError($"Animation not found: {anim}."); return; }
        double length = GetAnimation(anim)?.Length ?? 0;
        if (anim != _assigned) _position = fromEnd ? length : 0;
        else if (!fromEnd && _position >= length) _position = 0;
        else if (fromEnd && _position <= 0) _position = length;
        _assigned = anim;
        _speed = customSpeed;
        _playing = true;
    }
    public void Seek(double seconds, bool update) => _position = seconds;

    // ---- engine side: the position advances with the frames; a non-looping animation stops at its end ----

    internal double Position => _position;

    internal override void InternalProcess(double delta)
    {
        if (!_playing) return;
        var anim = GetAnimation(_assigned);
        double length = anim?.Length ?? 0;
        _position += delta * SpeedScale * _speed;
        if (_position < length && _position >= 0) return;
        if (anim != null && anim.LoopMode != Animation.LoopModeEnum.None && length > 0)
            _position = ((_position % length) + length) % length;
        else
        {
            _position = System.Math.Clamp(_position, 0, length);
            _playing = false;
        }
    }
}
