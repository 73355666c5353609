namespace Godot;

public partial class RefCounted : GodotObject
{

    public new partial class SignalName : GodotObject.SignalName
    {
    }
}
