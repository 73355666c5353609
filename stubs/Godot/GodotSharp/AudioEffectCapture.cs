using System.Collections.Generic;

namespace Godot;

/// <summary>The frames that reached the bus, in a buffer of BufferLength seconds at the mix rate: what the stand-in
/// microphone hears while a player plays an AudioStreamMicrophone on the bus (see Microphone), nothing otherwise.</summary>
public partial class AudioEffectCapture : AudioEffect
{
    private Queue<Vector2> _frames = new();

    public float BufferLength { get; set; } = 0.1f;
    public void ClearBuffer() => _frames.Clear();

    /// <summary>Exactly <paramref name="frames"/> frames, or none if the buffer holds fewer.</summary>
    public Vector2[] GetBuffer(int frames)
    {
        if (frames <= 0 || frames > _frames.Count) return [];
        var buffer = new Vector2[frames];
        for (int i = 0; i < frames; i++) buffer[i] = _frames.Dequeue();
        return buffer;
    }

    public int GetFramesAvailable() => _frames.Count;

    /// <summary>Frames arriving on the bus (the microphone's sound). A block that doesn't fit in the free space is dropped, as the engine does.</summary>
    internal bool PushFrames(params Vector2[] frames)
    {
        if (_frames.Count + frames.Length > (int)(BufferLength * AudioServer.MixRate)) return false;
        foreach (Vector2 frame in frames) _frames.Enqueue(frame);
        return true;
    }

    internal override void AfterDuplicate() => _frames = new();
}
