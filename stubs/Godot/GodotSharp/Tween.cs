using System;
using System.Collections.Generic;

namespace Godot;

public partial class Tween : RefCounted
{
    private readonly List<List<Tweener>> _steps = new();
    private int _current;
    private bool _parallel, _started, _running = true, _dead, _isBound;
    private Node _bound;

    public event System.Action Finished;
    public bool IsRunning() => _running && !_dead;
    public bool IsValid() => !_dead;
    public void Kill()
    {
        _running = false;
        _dead = true;
    }
    public Tween SetParallel(bool parallel = true)
    {
        _parallel = parallel;
        return this;
    }
    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));
    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));
    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
        Append(new MethodTweener(method, from, to, duration));
    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        // Godot returns null after this error, but here the tweener is still appended and
        // returned.
        if (!IsInstanceValid(@object) || !Runtime.TryGet(@object, property.ToString(), out _))
            Runtime.PrintError($"The tweened property \"{property}\" does not exist in object \"{@object?.GetClass()}\".");
        return Append(new PropertyTweener(@object, property.ToString(), finalVal, duration));
    }

    /// <summary>
    /// Godot also has OutIn, value 3, which Ease reaches through its fallback case.
    /// </summary>
    public enum EaseType : long
    {
        In = 0,
        InOut = 2,
        Out = 1
    }

    /// <summary>
    /// Godot's enum has more members; Ease still takes their values by number.
    /// </summary>
    public enum TransitionType : long
    {
        Cubic = 7,
        Elastic = 6,
        Quad = 4,
        Sine = 1
    }

    // ---- engine side ----

    internal void Bind(Node node)
    {
        _bound = node;
        _isBound = true;
    }

    private T Append<T>(T tweener) where T : Tweener
    {
        if (_steps.Count == 0 || !_parallel) _steps.Add(new List<Tweener>());
        _steps[^1].Add(tweener);
        if (_started && _steps.Count - 1 == _current) tweener.Start();
        return tweener;
    }

    /// <summary>Advances by the frame time; false once the tween is over (finished, killed or its node freed).</summary>
    internal bool Step(double delta)
    {
        if (_dead) return false;
        if (_isBound)
        {
            if (!IsInstanceValid(_bound)) { Kill(); return false; }
            if (!_bound.IsInsideTree() || !_bound.CanProcess()) return true; // paused with its node
        }
        if (!_running) return true;
        if (!_started)
        {
            if (_steps.Count == 0) { _dead = true; Runtime.PrintError("Tween without commands, aborting."); return false; }
            _started = true;
            _current = 0;
            foreach (var t in _steps[0]) t.Start();
        }
        double rest = delta;
        while (rest > 0 && _running && !_dead)
        {
            double stepRest = rest;
            bool active = false;
            foreach (var tweener in _steps[_current].ToArray())
            {
                double d = rest;
                active = tweener.Step(ref d) || active;
                stepRest = Math.Min(d, stepRest);
            }
            rest = stepRest;
            if (active) continue;
            if (++_current == _steps.Count)
            {
                _running = false;
                _dead = true;
                if (Finished != null)
                    foreach (System.Action handler in Finished.GetInvocationList()) Runtime.Guard(handler);
                return false;
            }
            foreach (var t in _steps[_current]) t.Start();
        }
        return !_dead;
    }

    /// <summary>The engine's easing equations, on a 0..1 time; unlisted transitions are linear.</summary>
    internal static double Ease(TransitionType trans, EaseType ease, double t)
    {
        Func<double, double> easeIn = (long)trans switch
        {
            1 => x => 1 - Math.Cos(x * Math.PI / 2),
            2 => x => Math.Pow(x, 5),
            3 => x => Math.Pow(x, 4),
            4 => x => x * x,
            5 => x => x == 0 ? 0 : Math.Pow(2, 10 * (x - 1)),
            6 => x => x is 0 or 1 ? x : -Math.Pow(2, 10 * (x - 1)) * Math.Sin((x - 1 - 0.075) * 2 * Math.PI / 0.3),
            7 => x => x * x * x,
            8 => x => 1 - Math.Sqrt(1 - x * x),
            10 => x => x * x * (2.70158 * x - 1.70158),
            _ => null,
        };
        // Values 9 and 11 end here as linear, where Godot eases them as bounce and spring.
        if (easeIn == null) return t;
        return (long)ease switch
        {
            0 => easeIn(t),
            1 => 1 - easeIn(1 - t),
            2 => t < 0.5 ? easeIn(2 * t) / 2 : 1 - easeIn(2 - 2 * t) / 2,
            _ => t < 0.5 ? (1 - easeIn(1 - 2 * t)) / 2 : 0.5 + easeIn(2 * t - 1) / 2,
        };
    }
}
