namespace Godot;

public partial class Tweener : RefCounted
{
    private protected double Elapsed;
    private protected bool Done;

    /// <summary>Called when the tween reaches this tweener's step.</summary>
    internal virtual void Start()
    {
        Elapsed = 0;
        Done = false;
    }

    /// <summary>Advances; false when finished, leaving in <paramref name="delta"/> the time it did not use.</summary>
    internal virtual bool Step(ref double delta) => false;
}
