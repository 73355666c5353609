namespace Godot;

public partial struct Aabb
{
    public Aabb(Vector3 position, Vector3 size) { }
    public Vector3 End { get; set; }
    public Vector3 Position { get; set; }
    public Vector3 Size { get; set; }
    public Vector3 GetCenter() => default;
    public Aabb Merge(Aabb with) => default;
    public static bool operator ==(Aabb left, Aabb right) => default;
    public static bool operator !=(Aabb a, Aabb b) => !(a == b);
}
