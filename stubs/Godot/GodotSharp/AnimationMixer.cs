namespace Godot;

public partial class AnimationMixer : Node
{
    public Error AddAnimationLibrary(StringName name, AnimationLibrary library) => default;
    public Animation GetAnimation(StringName name) => default;
    public AnimationLibrary GetAnimationLibrary(StringName name) => default;
    public string[] GetAnimationList() => default;
    public bool HasAnimation(StringName name) => default;
    public bool HasAnimationLibrary(StringName name) => default;
}
