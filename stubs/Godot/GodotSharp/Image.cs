/*
 * Keeps uncompressed pixels in the image's format and reads and writes them one colour at a time
 * through SetPixel and PixelAt, which Convert, Fill, Resize, DetectAlpha and SavePng all go
 * through.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Godot;

/// <summary>Pixels in memory, in the image's format (rows top to bottom). A blank image keeps no bytes until written.</summary>
public partial class Image : Resource
{
    private int _width, _height;
    private Format _format = Format.Rgba8;
    private byte[] _data; // null = all zero

    public void Convert(Image.Format format)
    {
        if (format == _format) return;
        var to = new Image { _width = _width, _height = _height, _format = format };
        if (_data != null)
            for (int y = 0; y < _height; y++)
                for (int x = 0; x < _width; x++) to.SetPixel(x, y, PixelAt(x, y));
        _format = format;
        _data = to._data;
    }

    /// <summary>
    /// useMipmaps is ignored here, and in the CreateFromData overloads too, so no mipmap levels are
    /// ever allocated, unlike Godot, which reserves room for them when it is true.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Image.Format format) =>
        new() { _width = Math.Max(0, width), _height = Math.Max(0, height), _format = format };

    public static Image CreateFromData(int width, int height, bool useMipmaps, Image.Format format, byte[] data) =>
        CreateFromData(width, height, useMipmaps, format, (ReadOnlySpan<byte>)data);

    /// <summary>An empty image (0×0) when the data is shorter than the size asks.</summary>
    public static Image CreateFromData(int width, int height, bool useMipmaps, Image.Format format, System.ReadOnlySpan<byte> data)
    {
        int size = width * height * PixelSize(format);
        if (width <= 0 || height <= 0 || data.Length < size) return new Image { _format = format };
        return new Image { _width = width, _height = height, _format = format, _data = data[..size].ToArray() };
    }

    public Error Decompress() => Error.Ok;

    public Image.AlphaMode DetectAlpha()
    {
        if (_format is not (Format.Rgba8 or La8) || _width * _height == 0) return AlphaMode.None;
        if (_data == null) return (AlphaMode)1; // blank: all transparent (bit)
        bool bit = false;
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++)
            {
                float a = PixelAt(x, y).A;
                if (a > 0.002f && a < 0.998f) return (AlphaMode)2; // blend
                bit |= a <= 0.002f;
            }
        return bit ? (AlphaMode)1 : AlphaMode.None;
    }

    public void Fill(Color color)
    {
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++) SetPixel(x, y, color);
    }

    /// <summary>
    /// No mipmaps are built here and Ok is always returned, whereas Godot adds the full mipmap
    /// chain to the image data.
    /// </summary>
    public Error GenerateMipmaps(bool renormalize = false) => Error.Ok;
    public int GetHeight() => _height;
    public int GetWidth() => _width;
    public bool IsCompressed() => false;

    /// <summary>
    /// The interpolation argument is ignored, so every resize is bilinear, whereas Godot uses the
    /// mode asked for, such as nearest or cubic.
    /// </summary>
    public void Resize(int width, int height, Image.Interpolation interpolation = Image.Interpolation.Bilinear)
    {
        if (width <= 0 || height <= 0) return;
        var to = new Image { _width = width, _height = height, _format = _format };
        if (_data != null && _width > 0 && _height > 0)
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Bilinear: the four source pixels around the centre of the new one.
                    float sx = Math.Clamp((x + 0.5f) * _width / width - 0.5f, 0, _width - 1), sy = Math.Clamp((y + 0.5f) * _height / height - 0.5f, 0, _height - 1);
                    int x0 = (int)sx, y0 = (int)sy, x1 = Math.Min(x0 + 1, _width - 1), y1 = Math.Min(y0 + 1, _height - 1);
                    float fx = sx - x0, fy = sy - y0;
                    Color top = Mix(PixelAt(x0, y0), PixelAt(x1, y0), fx), bottom = Mix(PixelAt(x0, y1), PixelAt(x1, y1), fx);
                    to.SetPixel(x, y, Mix(top, bottom, fy));
                }
        (_width, _height, _data) = (width, height, to._data);
    }

    /// <summary>Writes an 8-bit RGBA PNG.</summary>
    public Error SavePng(string path)
    {
        if (_width == 0 || _height == 0) return Errors.InvalidParameter;
        var raw = new byte[(_width * 4 + 1) * _height]; // each row: filter 0, then RGBA
        for (int y = 0; y < _height; y++)
            for (int x = 0; x < _width; x++)
            {
                Color c = PixelAt(x, y);
                int at = y * (_width * 4 + 1) + 1 + x * 4;
                (raw[at], raw[at + 1], raw[at + 2], raw[at + 3]) = (ToByte(c.R), ToByte(c.G), ToByte(c.B), ToByte(c.A));
            }
        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, _width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), _height);
        header[8] = 8; header[9] = 6; // 8 bits, RGBA
        try
        {
            using var file = File.Create(ProjectSettings.GlobalizePath(path));
            file.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
            Chunk(file, "IHDR", header);
            Chunk(file, "IDAT", idat.ToArray());
            Chunk(file, "IEND", []);
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Errors.CantCreate; }
    }

    public void SetPixel(int x, int y, Color color)
    {
        // Coordinates outside the image are skipped silently here, whereas Godot reports an
        // out-of-bounds error.
        if (x < 0 || y < 0 || x >= _width || y >= _height) return;
        _data ??= new byte[_width * _height * PixelSize(_format)];
        Span<byte> p = _data.AsSpan((y * _width + x) * PixelSize(_format), PixelSize(_format));
        switch (_format)
        {
            case L8: p[0] = ToByte((color.R + color.G + color.B) / 3); break;
            case La8: p[0] = ToByte((color.R + color.G + color.B) / 3); p[1] = ToByte(color.A); break;
            case Format.R8: p[0] = ToByte(color.R); break;
            case Rg8: p[0] = ToByte(color.R); p[1] = ToByte(color.G); break;
            case Format.Rgb8: p[0] = ToByte(color.R); p[1] = ToByte(color.G); p[2] = ToByte(color.B); break;
            case Rf or Rgf or Format.Rgbf or Rgbaf:
                float[] c = [color.R, color.G, color.B, color.A];
                for (int i = 0; i < p.Length / 4; i++) BitConverter.TryWriteBytes(p[(i * 4)..], c[i]);
                break;
            default: p[0] = ToByte(color.R); p[1] = ToByte(color.G); p[2] = ToByte(color.B); p[3] = ToByte(color.A); break;
        }
    }

    /// <summary>The colour of a pixel (for the host and tests; the game doesn't read pixels back).</summary>
    internal Color PixelAt(int x, int y)
    {
        if (_data == null || x < 0 || y < 0 || x >= _width || y >= _height) return new Color(0, 0, 0, _format is Format.Rgba8 or La8 or Rgbaf ? 0 : 1);
        ReadOnlySpan<byte> p = _data.AsSpan((y * _width + x) * PixelSize(_format), PixelSize(_format));
        return _format switch
        {
            L8 => new Color(p[0] / 255f, p[0] / 255f, p[0] / 255f),
            La8 => new Color(p[0] / 255f, p[0] / 255f, p[0] / 255f, p[1] / 255f),
            Format.R8 => new Color(p[0] / 255f, 0, 0),
            Rg8 => new Color(p[0] / 255f, p[1] / 255f, 0),
            Format.Rgb8 => new Color(p[0] / 255f, p[1] / 255f, p[2] / 255f),
            Rf => new Color(BitConverter.ToSingle(p), 0, 0),
            Rgf => new Color(BitConverter.ToSingle(p), BitConverter.ToSingle(p[4..]), 0),
            Format.Rgbf => new Color(BitConverter.ToSingle(p), BitConverter.ToSingle(p[4..]), BitConverter.ToSingle(p[8..])),
            Rgbaf => new Color(BitConverter.ToSingle(p), BitConverter.ToSingle(p[4..]), BitConverter.ToSingle(p[8..]), BitConverter.ToSingle(p[12..])),
            _ => new Color(p[0] / 255f, p[1] / 255f, p[2] / 255f, p[3] / 255f),
        };
    }

    /// <summary>The bytes of the image in its format (a copy).</summary>
    internal byte[] GetDataCopy() => _data?.Clone() as byte[] ?? new byte[_width * _height * PixelSize(_format)];

    internal Image Copy() => new() { _width = _width, _height = _height, _format = _format, _data = _data?.Clone() as byte[] };

    internal void CopyFrom(Image other) => (_width, _height, _format, _data) = (other._width, other._height, other._format, other._data?.Clone() as byte[]);

    // The engine's other formats, by their numbers (the enum lists only what the game names).
    private const Format L8 = 0, La8 = (Format)1, Rg8 = (Format)3, Rf = (Format)8, Rgf = (Format)9, Rgbaf = (Format)11;

    private static int PixelSize(Format format) => format switch
    {
        L8 or Format.R8 => 1, La8 or Rg8 => 2, Format.Rgb8 => 3,
        Rf => 4, Rgf => 8, Format.Rgbf => 12, Rgbaf => 16, _ => 4,
    };

    private static byte ToByte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
    private static Color Mix(Color a, Color b, float t) => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);

    private static void Chunk(Stream file, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        file.Write(word);
        byte[] typed = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
        file.Write(typed);
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typed)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(word, ~crc);
        file.Write(word);
    }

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
