namespace Godot;

public partial class PanelContainer : Container
{

    public new partial class MethodName : Container.MethodName
    {
    }
}
