namespace Godot;

public partial class Texture2D : Texture
{
    /// <summary>A copy of the texture's pixels (null when it has none).</summary>
    public Image GetImage() => Pixels()?.Copy();

    public Vector2 GetSize()
    {
        var (width, height) = Dimensions();
        return new Vector2(width, height);
    }

    /// <summary>The pixels a texture class holds (not copied).</summary>
    internal virtual Image Pixels() => null;

    internal virtual (int Width, int Height) Dimensions() => Pixels() is { } image ? (image.GetWidth(), image.GetHeight()) : (0, 0);
}
