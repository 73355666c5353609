namespace Godot;

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public bool Pressed { get; set; }

    /// <summary>The character the key types (Godot's <c>unicode</c>), 0 for none.</summary>
    internal long Unicode { get; set; }
}
