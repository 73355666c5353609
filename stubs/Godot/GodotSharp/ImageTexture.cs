namespace Godot;

public partial class ImageTexture : Texture2D
{
    public static ImageTexture CreateFromImage(Image image) => default;
    public void SetSizeOverride(Vector2I size) { }
    public void Update(Image image) { }
}
