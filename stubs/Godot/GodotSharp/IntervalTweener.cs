namespace Godot;

public partial class IntervalTweener : Tweener
{
    private readonly double _time;

    internal IntervalTweener(double time) => _time = time;

    internal override bool Step(ref double delta)
    {
        if (Done) return false;
        Elapsed += delta;
        if (Elapsed < _time) { delta = 0; return true; }
        Done = true;
        delta = Elapsed - _time;
        return false;
    }
}
