namespace Godot;

public partial class CanvasItemMaterial : Material
{
}
