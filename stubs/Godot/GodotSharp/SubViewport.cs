namespace Godot;

public partial class SubViewport : Viewport
{
    public SubViewport.UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
    public Vector2I Size { get; set; } = Vec.V2I(512, 512);

    public enum UpdateMode : long
    {
        Always = 4,
        Disabled = 0,
        Once = 1,
        WhenVisible = 2
    }

    internal override Vector2 VisibleSize => Vec.V2(Size.X, Size.Y);
}
