namespace Godot;

public partial class Gradient : Resource
{
    /// <summary>
    /// Stores nothing here, unlike Godot.
    /// </summary>
    public void AddPoint(float offset, Color color) { }
    public void SetColor(int point, Color color) { }
}
