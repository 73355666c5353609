namespace Godot;

public partial class SignalAwaiter
{
    public IAwaiter<Variant[]> GetAwaiter() => default;
}
