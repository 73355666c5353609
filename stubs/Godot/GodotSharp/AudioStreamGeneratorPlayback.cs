using System.Collections.Generic;
using System.Diagnostics;

namespace Godot;

/// <summary>Frames pushed wait in a buffer of MixRate × BufferLength frames that drains in real time at MixRate,
/// as a playing stream would; the frames pushed are kept (the last 10 seconds) for tests to measure.</summary>
public partial class AudioStreamGeneratorPlayback : AudioStreamPlaybackResampled
{
    private long _queued;
    private long _drainedAt = Stopwatch.GetTimestamp();
    private readonly Queue<Vector2> _pushed = new();

    internal AudioStreamGenerator Generator { get; set; }

    public int GetFramesAvailable() { Drain(); return (int)(Capacity - _queued); }

    public bool PushFrame(Vector2 frame)
    {
        Drain();
        if (_queued >= Capacity) return false;
        _queued++;
        FramesPushed++;
        _pushed.Enqueue(frame);
        while (_pushed.Count > Rate * 10) _pushed.Dequeue();
        return true;
    }

    /// <summary>Every frame ever accepted (a count).</summary>
    internal long FramesPushed { get; private set; }

    /// <summary>The frames accepted in the last 10 seconds, oldest first; <paramref name="clear"/> forgets them.</summary>
    internal Vector2[] TakePushed(bool clear = true)
    {
        Vector2[] frames = _pushed.ToArray();
        if (clear) _pushed.Clear();
        return frames;
    }

    private float Rate => Generator?.MixRate ?? 44100f;
    private long Capacity => (long)(Rate * (Generator?.BufferLength ?? 0.5f));

    private void Drain()
    {
        long now = Stopwatch.GetTimestamp();
        long played = (long)(Stopwatch.GetElapsedTime(_drainedAt, now).TotalSeconds * Rate);
        if (played <= 0) return;
        _queued = System.Math.Max(0, _queued - played);
        _drainedAt += (long)(played / Rate * Stopwatch.Frequency);
    }
}
