namespace Godot;

public partial class Material : Resource
{
    public Material NextPass { get; set; }
}
