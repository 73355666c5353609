namespace Godot;

/// <summary>What a viewport shows: with no renderer, a blank image of the viewport's size
/// (a SubViewport's Size, else the 1280×720 window), opaque black unless the viewport is transparent.</summary>
public partial class ViewportTexture : Texture2D
{
    /// <summary>The viewport this texture shows; set by the viewport that hands it out.</summary>
    internal Viewport SourceViewport { get; set; }

    internal override Image Pixels()
    {
        var (width, height) = Dimensions();
        var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        if (SourceViewport is not { TransparentBg: true }) image.Fill(new Color(0, 0, 0, 1));
        return image;
    }

    internal override (int Width, int Height) Dimensions() =>
        SourceViewport is SubViewport { Size: { X: > 0, Y: > 0 } size } ? (size.X, size.Y) : (DisplayServer.WindowWidth, DisplayServer.WindowHeight);
}
