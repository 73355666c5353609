namespace Godot;

public partial class Texture2D : Texture
{
    public Image GetImage() => default;
    public Vector2 GetSize() => default;
}
