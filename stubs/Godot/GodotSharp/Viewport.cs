namespace Godot;

public partial class Viewport : Node
{
    public float FsrSharpness { get; set; }
    public Viewport.Msaa Msaa3D { get; set; }
    public bool OwnWorld3D { get; set; }
    public int PositionalShadowAtlasSize { get; set; }
    public Viewport.Scaling3DModeEnum Scaling3DMode { get; set; }
    public float Scaling3DScale { get; set; }
    public Viewport.ScreenSpaceAAEnum ScreenSpaceAA { get; set; }
    public bool TransparentBg { get; set; }
    public bool UseTaa { get; set; }
    public Camera3D GetCamera3D() => default;
    public Transform2D GetFinalTransform() => default;
    public Vector2 GetMousePosition() => default;
    public ViewportTexture GetTexture() => default;
    public Rid GetViewportRid() => default;
    public Control GuiGetFocusOwner() => default;
    public void SetInputAsHandled() { }

    public enum Msaa : long
    {
        Disabled = 0,
        Msaa2X = 1,
        Msaa4X = 2
    }

    public enum Scaling3DModeEnum : long
    {
        Bilinear = 0,
        Fsr = 1
    }

    public enum ScreenSpaceAAEnum : long
    {
        Disabled = 0,
        Smaa = 2
    }
}
