// Stand-in device: the microphone. This machine has no sound card; while an AudioStreamPlayer plays an AudioStreamMicrophone,
// the microphone hands the AudioEffectCapture on the player's bus a steady tone, as much sound a frame as the frame lasted.
namespace Godot;

internal static class Microphone
{
    /// <summary>The tone it hears, Hz.</summary>
    internal const float Pitch = 440f;

    private static long _sample;

    /// <summary>Sound for <paramref name="seconds"/> to the capture effects of the bus.</summary>
    internal static void Hear(StringName bus, double seconds)
    {
        int index = AudioServer.GetBusIndex(bus);
        var sound = new Vector2[(int)System.Math.Round(seconds * AudioServer.MixRate)];
        for (int i = 0; i < sound.Length; i++)
        {
            float v = 0.3f * System.MathF.Sin(_sample++ * System.MathF.Tau * Pitch / AudioServer.MixRate);
            sound[i] = Vec.V2(v, v);
        }
        for (int e = 0; e < AudioServer.GetBusEffectCount(index); e++)
            if (AudioServer.GetBusEffect(index, e) is AudioEffectCapture capture) capture.PushFrames(sound);
    }
}
