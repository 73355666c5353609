namespace Godot;

public partial class Image : Resource
{
    public void Convert(Image.Format format) { }
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Image.Format format) => default;
    public static Image CreateFromData(int width, int height, bool useMipmaps, Image.Format format, byte[] data) => default;
    public static Image CreateFromData(int width, int height, bool useMipmaps, Image.Format format, System.ReadOnlySpan<byte> data) => default;
    public Error Decompress() => default;
    public Image.AlphaMode DetectAlpha() => default;
    public void Fill(Color color) { }
    public Error GenerateMipmaps(bool renormalize = false) => default;
    public int GetHeight() => default;
    public int GetWidth() => default;
    public bool IsCompressed() => default;
    public void Resize(int width, int height, Image.Interpolation interpolation = Image.Interpolation.Bilinear) { }
    public Error SavePng(string path) => default;
    public void SetPixel(int x, int y, Color color) { }

    public enum AlphaMode : long
    {
        None = 0
    }

    public enum Format : long
    {
        R8 = 2,
        Rgb8 = 4,
        Rgba8 = 5,
        Rgbf = 10
    }

    public enum Interpolation : long
    {
        Bilinear = 1
    }
}
