/*
 * MakeCurrent does nothing, unlike Godot.
 */
namespace Godot;

public partial class AudioListener3D : Node3D
{
    public void MakeCurrent() { }
}
