namespace Godot;

public partial class Container : Control
{

    public new partial class MethodName : Control.MethodName
    {
    }
}
