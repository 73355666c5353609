namespace Godot;

public partial class Curve : Resource
{
    public float MaxValue { get; set; }
    /// <summary>
    /// Keeps no point here, unlike Godot.
    /// </summary>
    public int AddPoint(Vector2 position, float leftTangent = 0f, float rightTangent = 0f, Curve.TangentMode leftMode = Curve.TangentMode.Free, Curve.TangentMode rightMode = Curve.TangentMode.Free) => default;

    public enum TangentMode : long
    {
        Free = 0
    }
}
