namespace Godot;

public partial class PropertyTweener : Tweener
{
    public PropertyTweener SetEase(Tween.EaseType ease) => default;
    public PropertyTweener SetTrans(Tween.TransitionType trans) => default;
}
