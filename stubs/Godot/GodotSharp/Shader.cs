namespace Godot;

public partial class Shader : Resource
{
    public string Code { get; set; }
    public Shader.Mode GetMode() => default;

    public enum Mode : long
    {
        CanvasItem = 1,
        Particles = 2
    }
}
