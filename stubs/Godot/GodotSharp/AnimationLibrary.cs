/*
 * Stores nothing; every member returns default.
 */
namespace Godot;

public partial class AnimationLibrary : Resource
{
    public Error AddAnimation(StringName name, Animation animation) => default;
    public Animation GetAnimation(StringName name) => default;
    public Godot.Collections.Array<StringName> GetAnimationList() => default;
    public bool HasAnimation(StringName name) => default;
}
