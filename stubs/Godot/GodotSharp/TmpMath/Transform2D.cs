namespace Godot;

public partial struct Transform2D
{
    public Transform2D AffineInverse() => default;
    public static Vector2 operator *(Transform2D transform, Vector2 vector) => default;
}
