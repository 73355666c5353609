namespace Godot;

public partial class MainLoop : GodotObject
{

    public new partial class SignalName : GodotObject.SignalName
    {
    }
}
