namespace Godot;

public partial struct Plane
{
    public Vector3 Normal { get; set; }
    public float DistanceTo(Vector3 point) => default;
}
