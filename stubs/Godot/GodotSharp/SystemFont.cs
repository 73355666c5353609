namespace Godot;

public partial class SystemFont : Font
{
    public bool FontItalic { get; set; }
}
