namespace Godot;

public partial struct Quaternion
{
    public Quaternion(Vector3 arcFrom, Vector3 arcTo) { }
}
