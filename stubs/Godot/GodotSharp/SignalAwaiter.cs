/*
 * Godot's SignalAwaiter constructor is public and also takes a target object; this one is internal
 * and takes none.
 */
using System;

namespace Godot;

public partial class SignalAwaiter : IAwaiter<Variant[]>
{
    private bool _completed;
    private Variant[] _result = [];
    private Action _continuation;

    /// <summary>Waits for the next emission of the source's signal (its C# event of that name).</summary>
    internal SignalAwaiter(GodotObject source, StringName signal)
    {
        Action disconnect = null;
        bool fired = false;
        disconnect = source == null ? null : Runtime.Connect(source, signal, args =>
        {
            if (fired) return;
            fired = true;
            disconnect?.Invoke();
            _result = Array.ConvertAll(args, Variant.FromObject);
            _completed = true;
            var continuation = _continuation;
            _continuation = null;
            continuation?.Invoke();
        });
        if (disconnect == null) Runtime.PrintError($"Signal '{signal}' not found in {source?.GetType().Name}.");
    }

    public IAwaiter<Variant[]> GetAwaiter() => this;

    bool IAwaiter<Variant[]>.IsCompleted => _completed;
    Variant[] IAwaiter<Variant[]>.GetResult() => _result;
    void System.Runtime.CompilerServices.INotifyCompletion.OnCompleted(Action continuation)
    {
        if (_completed) continuation();
        else _continuation += continuation;
    }
}
