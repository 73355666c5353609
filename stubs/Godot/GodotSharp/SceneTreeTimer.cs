/*
 * Godot's binding holds "timeout" here; this stub uses "Timeout".
 */
namespace Godot;

public partial class SceneTreeTimer : RefCounted
{
    public event System.Action Timeout;

    public new partial class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "Timeout";
    }

    /// <summary>Seconds of frame time until <see cref="Timeout"/>.</summary>
    internal double TimeLeft { get; set; }

    internal void Fire()
    {
        if (Timeout == null) return;
        foreach (System.Action handler in Timeout.GetInvocationList()) Runtime.Guard(handler);
    }
}
