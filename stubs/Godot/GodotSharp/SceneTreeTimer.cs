namespace Godot;

public partial class SceneTreeTimer : RefCounted
{
    public event System.Action Timeout;

    public new partial class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "Timeout";
    }
}
