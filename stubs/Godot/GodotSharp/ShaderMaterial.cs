namespace Godot;

public partial class ShaderMaterial : Material
{
    public Shader Shader { get; set; }
    /// <summary>
    /// This does nothing here, while Godot stores the parameter on the material.
    /// </summary>
    public void SetShaderParameter(StringName param, Variant value) { }
}
