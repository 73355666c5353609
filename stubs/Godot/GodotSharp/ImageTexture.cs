namespace Godot;

/// <summary>A texture holding a copy of an image's pixels.</summary>
public partial class ImageTexture : Texture2D
{
    private Image _image;
    private (int Width, int Height)? _sizeOverride;

    /// <summary>Null for a null or empty image, as the engine answers.</summary>
    public static ImageTexture CreateFromImage(Image image) =>
        image == null || image.GetWidth() == 0 || image.GetHeight() == 0 ? null : new ImageTexture { _image = image.Copy() };

    public void SetSizeOverride(Vector2I size) => _sizeOverride = size.X > 0 && size.Y > 0 ? (size.X, size.Y) : null;
    public void Update(Image image) { if (image != null) (_image ??= new Image()).CopyFrom(image); }

    internal override Image Pixels() => _image;
    internal override (int Width, int Height) Dimensions() => _sizeOverride ?? base.Dimensions();
    internal override void AfterDuplicate() => _image = _image?.Copy();
}
