namespace Godot;

public partial class SkeletonModifier3D : Node3D
{
    public float Influence { get; set; }
    /// <summary>
    /// Null here, where Godot returns the parent skeleton.
    /// </summary>
    public Skeleton3D GetSkeleton() => default;
    public virtual void _ProcessModificationWithDelta(double delta) { }
}
