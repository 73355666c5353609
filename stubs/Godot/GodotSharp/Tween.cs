namespace Godot;

public partial class Tween : RefCounted
{
    public event System.Action Finished;
    public bool IsRunning() => default;
    public bool IsValid() => default;
    public void Kill() { }
    public Tween SetParallel(bool parallel = true) => default;
    public CallbackTweener TweenCallback(Callable callback) => default;
    public IntervalTweener TweenInterval(double time) => default;
    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) => default;
    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) => default;

    public enum EaseType : long
    {
        In = 0,
        InOut = 2,
        Out = 1
    }

    public enum TransitionType : long
    {
        Cubic = 7,
        Elastic = 6,
        Quad = 4,
        Sine = 1
    }
}
