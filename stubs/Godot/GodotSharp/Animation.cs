namespace Godot;

public partial class Animation : Resource
{
    public float Length { get; set; }
    public Animation.LoopModeEnum LoopMode { get; set; }

    /// <summary>
    /// Lacks the engine's Pingpong mode.
    /// </summary>
    public enum LoopModeEnum : long
    {
        Linear = 1,
        None = 0
    }
}
