namespace Godot;

public partial struct Callable
{
    private readonly System.Delegate _delegate;

    private Callable(System.Delegate @delegate) => _delegate = @delegate;

    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        Runtime.Defer(() => self.Call(args));
    }
    public static Callable From(System.Action action) => new(action);
    public static Callable From<T0>(System.Action<T0> action) => new(action);
    public static Callable From<TResult>(System.Func<TResult> func) => new(func);

    /// <summary>False when it has nothing to call or its target object was freed.</summary>
    internal bool IsValid => _delegate != null && (_delegate.Target is not GodotObject o || GodotObject.IsInstanceValid(o));

    /// <summary>Calls it now with the arguments converted to its parameters (nothing when not valid).</summary>
    internal Variant Call(params Variant[] args)
    {
        if (!IsValid) return default;
        var parameters = _delegate.Method.GetParameters();
        return Variant.FromObject(_delegate.DynamicInvoke(Runtime.ConvertArgs(parameters, args)));
    }
}
