namespace Godot;

public static partial class AudioServer
{
    public static int BusCount { get; set; }
    public static void AddBus(int atPosition = -1) { }
    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1) { }
    public static AudioEffect GetBusEffect(int busIdx, int effectIdx) => default;
    public static int GetBusEffectCount(int busIdx) => default;
    public static int GetBusIndex(StringName busName) => default;
    public static float GetMixRate() => default;
    public static void SetBusMute(int busIdx, bool enable) { }
    public static void SetBusName(int busIdx, string name) { }
    public static void SetBusSend(int busIdx, StringName send) { }
    public static void SetBusVolumeDb(int busIdx, float volumeDb) { }
}
