namespace Godot;

public partial class AudioEffectCapture : AudioEffect
{
    public float BufferLength { get; set; }
    public void ClearBuffer() { }
    public Vector2[] GetBuffer(int frames) => default;
    public int GetFramesAvailable() => default;
}
