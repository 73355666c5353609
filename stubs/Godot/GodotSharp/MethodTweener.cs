namespace Godot;

public partial class MethodTweener : Tweener
{
    private readonly Callable _method;
    private readonly Variant _from, _to;
    private readonly double _duration;

    internal MethodTweener(Callable method, Variant from, Variant to, double duration)
    {
        _method = method;
        _from = from;
        _to = to;
        _duration = duration;
    }

    internal override bool Step(ref double delta)
    {
        if (Done) return false;
        if (!_method.IsValid) { Done = true; return false; }
        Elapsed += delta;
        bool running = Elapsed < _duration;
        // The transition and ease stay fixed, since this stub has no SetTrans or SetEase, unlike
        // Godot's MethodTweener.
        var value = running ? Variant.FromObject(Runtime.Lerp(_from, _to, Tween.Ease(0, Tween.EaseType.InOut, Elapsed / _duration))) : _to;
        try { _method.Call(value); }
        catch (System.Exception e) { Runtime.Report(e); }
        if (running) { delta = 0; return true; }
        Done = true;
        delta = Elapsed - _duration;
        return false;
    }
}
