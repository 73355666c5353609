namespace Godot;

public partial class PanelContainer : Container
{
    /// <summary>A panel stops the mouse, unlike other containers.</summary>
    public PanelContainer() => MouseFilter = MouseFilterEnum.Stop;

    public new partial class MethodName : Container.MethodName
    {
    }
}
