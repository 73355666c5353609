using System.Runtime.CompilerServices;

namespace Godot;

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}
