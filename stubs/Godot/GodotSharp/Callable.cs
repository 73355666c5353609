namespace Godot;

public partial struct Callable
{
    public void CallDeferred(params Variant[] args) { }
    public static Callable From(System.Action action) => default;
    public static Callable From<T0>(System.Action<T0> action) => default;
    public static Callable From<TResult>(System.Func<TResult> func) => default;
}
