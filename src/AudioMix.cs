using Godot;

namespace JuegoMmo;

/// <summary>Volúmenes del panel de ajustes: buses de audio propios creados al
/// vuelo si el proyecto no los define. Los ajustes se aplican en vivo.</summary>
public static class AudioMix
{
    public const string Effects = "Efectos";
    public const string Ambience = "Ambiente";
    public const string Music = "Musica";
    public const string Voice = "Voz";
    public const string Microphone = "Microfono"; // mudo: solo para capturar

    private static bool _ready;

    public static void Ensure()
    {
        // The guard keeps Settings.Changed from being subscribed more than once.
        if (_ready) return;
        _ready = true;

        void Add(string name)
        {
            if (AudioServer.GetBusIndex(name) >= 0) return;
            AudioServer.AddBus();
            // AddBus appends, so the new bus is always the last index.
            int i = AudioServer.BusCount - 1;
            AudioServer.SetBusName(i, name);
            AudioServer.SetBusSend(i, "Master");
        }
        foreach (var n in new[] { Effects, Ambience, Music }) Add(n);

        foreach (var n in new[] { Voice, Microphone }) Add(n);
        int mic = AudioServer.GetBusIndex(Microphone);
        // The capture effect is added only once, even if the bus already existed.
        if (AudioServer.GetBusEffectCount(mic) == 0)
            AudioServer.AddBusEffect(mic, new AudioEffectCapture { BufferLength = 0.5f });
        // Microphone is left out of Apply, so it stays muted whatever the settings.
        AudioServer.SetBusMute(mic, true); // nunca se escucha a sí mismo

        Settings.Changed += Apply;
        Apply();
    }

    private static void Apply()
    {
        Set(Effects, Settings.Current.EffectsVolume);
        Set(Ambience, Settings.Current.AmbienceVolume);
        Set(Music, Settings.Current.MusicVolume);
        Set(Voice, Settings.Current.VoiceVolume);
    }

    private static void Set(string bus, float volume)
    {
        int i = AudioServer.GetBusIndex(bus);
        if (i < 0) return;
        // The 0.001 floor (-60 dB) keeps LinearToDb away from zero; that level and below is muted
        // outright.
        AudioServer.SetBusMute(i, volume <= 0.001f);
        AudioServer.SetBusVolumeDb(i, Mathf.LinearToDb(Mathf.Max(volume, 0.001f)));
    }
}
