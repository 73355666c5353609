/*
 * Instance transforms are not stored: SetInstanceTransform does nothing and GetInstanceTransform
 * always gives a default, all-zero Transform3D, whereas Godot keeps one transform per instance.
 */
namespace Godot;

public partial class MultiMesh : Resource
{
    public int InstanceCount { get; set; }
    public Mesh Mesh { get; set; }
    public MultiMesh.TransformFormatEnum TransformFormat { get; set; }
    public Transform3D GetInstanceTransform(int instance) => default;
    public void SetInstanceTransform(int instance, Transform3D transform) { }

    public enum TransformFormatEnum : long
    {
        Transform3D = 1
    }
}
