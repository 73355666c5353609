using Godot;

namespace JuegoMmo;

/// Camera that follows the player at a fixed offset. Optional inspection args after "--":
///   --cam=4,8,8   fixed offset (x,y,z)
///   --zoom=0.5    scales the offset directly (smaller = closer)
public partial class CameraRig : Camera3D
{
    [Export] public NodePath TargetPath = "../Player";
    [Export] public Vector3 Offset = new(0f, 15f, 6.5f);
    [Export] public float FollowSpeed = 8f;
    /// Scales the offset: smaller number = closer. The mouse wheel steps it between MinZoom and MaxZoom.
    public float Zoom { get; private set; } = 0.68f;
    const float MinZoom = 0.5f, MaxZoom = 1.15f;
    /// <summary>
    /// Y below 5 ignores Zoom. With the default offset, the camera height is 15 × 0.68 = 10.2.
    /// </summary>
    Vector3 View => Offset.Y < 5f ? Offset : Offset * Zoom;   // low offsets keep their fixed view
    Node3D _target = null!;

    public override void _Ready()
    {
        _target = GetNode<Node3D>(TargetPath);
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            // Exactly three parts are required. A non-numeric part throws here, while a bad --zoom
            // is just skipped.
            if (arg.StartsWith("--cam=") && arg[6..].Split(',') is [var a, var y, var z])
                Offset = new Vector3(float.Parse(a, System.Globalization.CultureInfo.InvariantCulture), float.Parse(y, System.Globalization.CultureInfo.InvariantCulture), float.Parse(z, System.Globalization.CultureInfo.InvariantCulture));
            else if (arg.StartsWith("--zoom=") && float.TryParse(arg[7..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float zoom))
                Zoom = zoom;
        }
        // Starts in place so the first frames don't lerp in from the origin.
        Position = _target.Position + View;
        LookAt(_target.Position);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true } wheel) return;
        if (wheel.ButtonIndex == MouseButton.WheelUp) Zoom = Mathf.Max(MinZoom, Zoom - 0.05f);
        else if (wheel.ButtonIndex == MouseButton.WheelDown) Zoom = Mathf.Min(MaxZoom, Zoom + 0.05f);
    }

    /// Jumps straight to the follow position, without smoothing.
    public void Snap()
    {
        // This can be called before _Ready has resolved the target.
        if (_target is null) return;
        Position = _target.Position + View;
        LookAt(_target.Position + (Offset.Y < 5f ? Vector3.Up * 1.2f : Vector3.Zero));   // low offsets look slightly above the target
    }

    public override void _Process(double delta)
    {
        // At 60 fps the camera closes about 8/60 ≈ 13% of the gap each frame.
        Position = Position.Lerp(_target.Position + View, (float)delta * FollowSpeed);
        LookAt(_target.Position + (Offset.Y < 5f ? Vector3.Up * 1.2f : Vector3.Zero));
    }
}
