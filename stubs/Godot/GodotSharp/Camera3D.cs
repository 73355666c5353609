namespace Godot;

public partial class Camera3D : Node3D
{
    public bool Current { get; set; }
    public float Far { get; set; }
    public float Fov { get; set; }
    public Camera3D.ProjectionType Projection { get; set; }
    public float Size { get; set; }
    public Godot.Collections.Array<Plane> GetFrustum() => default;
    public bool IsPositionBehind(Vector3 worldPoint) => default;
    public Vector3 ProjectRayNormal(Vector2 screenPoint) => default;
    public Vector3 ProjectRayOrigin(Vector2 screenPoint) => default;
    public Vector2 UnprojectPosition(Vector3 worldPoint) => default;

    public enum ProjectionType : long
    {
        Orthogonal = 1
    }
}
