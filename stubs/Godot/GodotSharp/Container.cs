namespace Godot;

public partial class Container : Control
{
    /// <summary>Containers let the mouse pass to what is below them.</summary>
    public Container() => MouseFilter = MouseFilterEnum.Pass;

    public new partial class MethodName : Control.MethodName
    {
    }
}
