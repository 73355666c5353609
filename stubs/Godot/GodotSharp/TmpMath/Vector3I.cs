namespace Godot;

public partial struct Vector3I
{
    public Vector3I(int x, int y, int z) { }
}
