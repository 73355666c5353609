namespace Godot;

public partial class Camera3D : Node3D
{
    private const float Near = 0.05f; // the engine's default near plane

    public bool Current { get; set; }
    public float Far { get; set; } = 4000f;
    /// <summary>The vertical field of view in degrees (the engine keeps the height).</summary>
    public float Fov { get; set; } = 75f;
    public Camera3D.ProjectionType Projection { get; set; }
    /// <summary>The orthogonal view's height in world units.</summary>
    public float Size { get; set; } = 1f;
    public Godot.Collections.Array<Plane> GetFrustum() => default;
    public bool IsPositionBehind(Vector3 worldPoint) => (-GlobalBasis.Z).Dot(worldPoint - GlobalPosition) < Near;
    public Vector3 ProjectRayNormal(Vector2 screenPoint) =>
        Projection == ProjectionType.Orthogonal ? -GlobalBasis.Z : (GlobalBasis * ViewPoint(screenPoint)).Normalized();
    public Vector3 ProjectRayOrigin(Vector2 screenPoint) =>
        Projection == ProjectionType.Orthogonal ? GlobalTransform * (ViewPoint(screenPoint) with { Z = 0 }) : GlobalPosition;
    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        var local = AffineInverse(GlobalTransform) * worldPoint;
        var (width, height, halfX, halfY) = Frame();
        float depth = Projection == ProjectionType.Orthogonal ? 1 : System.Math.Max(-local.Z, 1e-6f);
        return Vec.V2((local.X / depth / halfX + 1) / 2 * width, (1 - local.Y / depth / halfY) / 2 * height);
    }

    public enum ProjectionType : long
    {
        Orthogonal = 1
    }

    // ---- engine side: a perspective or orthogonal view over the camera's viewport, keeping its height ----

    // The point of the view plane (at distance 1 for a perspective, in world units for an orthogonal view) under a viewport point.
    private Vector3 ViewPoint(Vector2 screenPoint)
    {
        var (width, height, halfX, halfY) = Frame();
        return Vec.V3((screenPoint.X / width * 2 - 1) * halfX, (1 - screenPoint.Y / height * 2) * halfY, -1);
    }

    // The viewport's size and the half-extents of the view plane.
    private (float Width, float Height, float HalfX, float HalfY) Frame()
    {
        var size = GetViewport()?.VisibleSize ?? default;
        float width = size.X > 0 ? size.X : DisplayServer.WindowWidth, height = size.Y > 0 ? size.Y : DisplayServer.WindowHeight;
        float halfY = Projection == ProjectionType.Orthogonal ? Size / 2 : (float)System.Math.Tan(Fov * System.Math.PI / 360);
        return (width, height, halfY * width / height, halfY);
    }
}
