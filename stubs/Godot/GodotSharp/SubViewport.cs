namespace Godot;

public partial class SubViewport : Viewport
{
    public SubViewport.UpdateMode RenderTargetUpdateMode { get; set; }
    public Vector2I Size { get; set; }

    public enum UpdateMode : long
    {
        Always = 4,
        Disabled = 0,
        Once = 1,
        WhenVisible = 2
    }
}
