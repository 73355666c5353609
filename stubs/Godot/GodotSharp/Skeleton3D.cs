namespace Godot;

public partial class Skeleton3D : Node3D
{
    /// <summary>
    /// Lookups give 0 here, where Godot gives -1 for an unknown name or a root bone's parent.
    /// </summary>
    public int FindBone(string name) => default;
    public Transform3D GetBoneGlobalPose(int boneIdx) => default;
    public int GetBoneParent(int boneIdx) => default;
    public Vector3 GetBonePosePosition(int boneIdx) => default;
    public void SetBonePosePosition(int boneIdx, Vector3 position) { }
    public void SetBonePoseRotation(int boneIdx, Quaternion rotation) { }
}
