namespace Godot;

public partial class Shader : Resource
{
    public string Code { get; set; } = "";

    /// <summary>From the code's "shader_type" line: spatial (0), canvas_item, particles (or sky, fog).</summary>
    public Shader.Mode GetMode()
    {
        var match = System.Text.RegularExpressions.Regex.Match(Code ?? "", @"shader_type\s+(\w+)");
        return match.Groups[1].Value switch
        {
            "canvas_item" => Mode.CanvasItem, "particles" => Mode.Particles, "sky" => (Mode)3, "fog" => (Mode)4, _ => 0,
        };
    }

    /// <summary>
    /// Godot also names Spatial 0, Sky 3 and Fog 4.
    /// </summary>
    public enum Mode : long
    {
        CanvasItem = 1,
        Particles = 2
    }
}
