using System.Collections.Generic;

namespace Godot;

public static partial class Input
{
    private static readonly object Lock = new();
    private static readonly List<InputEvent> Buffered = new();
    private static readonly HashSet<Key> Keys = new(), PhysicalKeys = new();
    private static long _buttons;
    private static Vector2 _mouse;

    public static bool IsKeyPressed(Key keycode)
    {
        lock (Lock) return Keys.Contains(keycode);
    }
    public static bool IsPhysicalKeyPressed(Key keycode)
    {
        lock (Lock) return PhysicalKeys.Contains(keycode);
    }
    /// <summary>Queues the event as if it came from the window; the next frame delivers it.</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        if (@event == null) { Runtime.PrintError("Input event is null."); return; }
        lock (Lock) Buffered.Add(@event);
    }

    // ---- engine side ----

    /// <summary>The mouse position in the window and the buttons held (bit n-1 for button n).</summary>
    internal static Vector2 MousePosition { get { lock (Lock) return _mouse; } }
    internal static long MouseButtons { get { lock (Lock) return _buttons; } }

    /// <summary>Delivers the queued events: each updates the keys and buttons held, then goes through the root window.</summary>
    internal static void Flush(Window root)
    {
        while (true)
        {
            InputEvent[] batch;
            lock (Lock)
            {
                if (Buffered.Count == 0) return;
                batch = Buffered.ToArray();
                Buffered.Clear();
            }
            foreach (var e in batch)
            {
                lock (Lock) Track(e);
                root.PushWindowInput(e);
            }
        }
    }

    /// <summary>Forgets the keys and buttons held and the queued events.</summary>
    internal static void Reset()
    {
        lock (Lock)
        {
            Buffered.Clear();
            Keys.Clear();
            PhysicalKeys.Clear();
            _buttons = 0;
            _mouse = default;
        }
    }

    private static void Track(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventKey { Echo: false } key:
                if (key.Keycode != Key.None) { if (key.Pressed) Keys.Add(key.Keycode); else Keys.Remove(key.Keycode); }
                if (key.PhysicalKeycode != Key.None) { if (key.Pressed) PhysicalKeys.Add(key.PhysicalKeycode); else PhysicalKeys.Remove(key.PhysicalKeycode); }
                break;
            case InputEventMouseButton button:
                long bit = 1L << ((int)button.ButtonIndex - 1);
                _buttons = button.Pressed ? _buttons | bit : _buttons & ~bit;
                _mouse = button.Position;
                break;
            case InputEventMouse mouse:
                _mouse = mouse.Position;
                break;
        }
    }
}
