namespace Godot;

public partial class Separator : Control
{
    // ---- engine side: a line 4 px thick across ----

    internal override Vector2 OwnMinimumSize() => this is VSeparator ? Vec.V2(4, 0) : Vec.V2(0, 4);
}
