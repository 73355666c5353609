/*
 * Bus and effect indexes out of range are silently ignored here, or give null, 0 or false, where
 * Godot reports an error.
 */
using System.Collections.Generic;

namespace Godot;

/// <summary>The buses as a list ("Master" first) keeping their names, sends, volumes, mute flags and effects; nothing is mixed.</summary>
public static partial class AudioServer
{
    private sealed class Bus
    {
        public string Name = "", Send = "";
        public float VolumeDb;
        public bool Mute;
        public readonly List<AudioEffect> Effects = new();
    }

    private static readonly List<Bus> Buses = [new Bus { Name = "Master" }];

    public static int BusCount
    {
        get => Buses.Count;
        set
        {
            while (Buses.Count > System.Math.Max(1, value)) Buses.RemoveAt(Buses.Count - 1);
            while (Buses.Count < value) AddBus();
        }
    }

    /// <summary>A new bus named "New Bus" (or "New Bus 2", …), at the end or at <paramref name="atPosition"/>.</summary>
    public static void AddBus(int atPosition = -1)
    {
        string name = "New Bus";
        for (int n = 2; GetBusIndex(name) >= 0; n++) name = "New Bus " + n;
        var bus = new Bus { Name = name, Send = "Master" };
        if (atPosition < 0 || atPosition >= Buses.Count) Buses.Add(bus); else Buses.Insert(System.Math.Max(1, atPosition), bus);
    }

    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1)
    {
        if (Get(busIdx) is not { } bus || effect == null) return;
        if (atPosition < 0 || atPosition >= bus.Effects.Count) bus.Effects.Add(effect); else bus.Effects.Insert(atPosition, effect);
    }

    public static AudioEffect GetBusEffect(int busIdx, int effectIdx) =>
        Get(busIdx) is { } bus && effectIdx >= 0 && effectIdx < bus.Effects.Count ? bus.Effects[effectIdx] : null;

    public static int GetBusEffectCount(int busIdx) => Get(busIdx)?.Effects.Count ?? 0;
    public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == busName?.ToString());
    /// <summary>
    /// Fixed at 44100 here, whereas Godot gives the output device's actual mix rate.
    /// </summary>
    public static float GetMixRate() => MixRate;
    public static void SetBusMute(int busIdx, bool enable) { if (Get(busIdx) is { } bus) bus.Mute = enable; }
    public static void SetBusName(int busIdx, string name) { if (Get(busIdx) is { } bus) bus.Name = name; }
    public static void SetBusSend(int busIdx, StringName send) { if (Get(busIdx) is { } bus) bus.Send = send?.ToString() ?? ""; }
    public static void SetBusVolumeDb(int busIdx, float volumeDb) { if (Get(busIdx) is { } bus) bus.VolumeDb = volumeDb; }

    /// <summary>The mixer's rate, frames per second.</summary>
    internal const float MixRate = 44100f;

    // What the buses hold, for the host and tests.
    internal static string GetBusName(int busIdx) => Get(busIdx)?.Name;
    internal static string GetBusSend(int busIdx) => Get(busIdx)?.Send;
    internal static float GetBusVolumeDb(int busIdx) => Get(busIdx)?.VolumeDb ?? 0;
    internal static bool IsBusMute(int busIdx) => Get(busIdx)?.Mute ?? false;

    private static Bus Get(int index) => index >= 0 && index < Buses.Count ? Buses[index] : null;
}
