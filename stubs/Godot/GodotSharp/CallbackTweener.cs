namespace Godot;

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;

    internal CallbackTweener(Callable callback) => _callback = callback;

    /// <summary>
    /// Calls at once; there is no SetDelay here.
    /// </summary>
    internal override bool Step(ref double delta)
    {
        if (Done) return false;
        Done = true;
        try { _callback.Call(); }
        catch (System.Exception e) { Runtime.Report(e); }
        return false;
    }
}
