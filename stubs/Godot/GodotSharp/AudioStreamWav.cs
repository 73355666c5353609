namespace Godot;

/// <summary>Sound data as given (nothing plays it).</summary>
public partial class AudioStreamWav : AudioStream
{
    public byte[] Data { get; set; } = [];
    public AudioStreamWav.FormatEnum Format { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }

    /// <summary>
    /// Lacks the engine's other formats, such as 8-bit.
    /// </summary>
    public enum FormatEnum : long
    {
        Format16Bits = 1
    }
}
