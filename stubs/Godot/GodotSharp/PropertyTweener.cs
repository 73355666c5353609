namespace Godot;

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _target;
    private readonly string _property;
    private readonly Variant _final;
    private readonly double _duration;
    private object _initial;
    private Tween.TransitionType _trans;
    private Tween.EaseType _ease = Tween.EaseType.InOut;

    internal PropertyTweener(GodotObject target, string property, Variant final, double duration)
    {
        _target = target;
        _property = property;
        _final = final;
        _duration = duration;
    }

    public PropertyTweener SetEase(Tween.EaseType ease)
    {
        _ease = ease;
        return this;
    }
    public PropertyTweener SetTrans(Tween.TransitionType trans)
    {
        _trans = trans;
        return this;
    }

    /// <summary>
    /// This stub has no from, relative or delay settings, so the start value is always the one read
    /// here.
    /// </summary>
    internal override void Start()
    {
        base.Start();
        if (IsInstanceValid(_target)) Runtime.TryGet(_target, _property, out _initial);
    }

    internal override bool Step(ref double delta)
    {
        if (Done) return false;
        if (!IsInstanceValid(_target)) { Done = true; return false; }
        Elapsed += delta;
        if (Elapsed < _duration)
        {
            Set(Runtime.Lerp(_initial, _final, Tween.Ease(_trans, _ease, Elapsed / _duration)));
            delta = 0;
            return true;
        }
        Set(_final);
        Done = true;
        delta = Elapsed - _duration;
        return false;
    }

    private void Set(object value)
    {
        try { Runtime.TrySet(_target, _property, value); }
        catch (System.Exception e) { Runtime.Report(e); }
    }
}
