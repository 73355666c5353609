/*
 * Synthesizes short mono footstep sounds, one family per ground kind, and maps ground types to
 * their sound keys. Generate uses one Random with a fixed seed, so the banks come out identical on
 * every run; for each entry in Kinds it builds four takes, rendering each with Make and packing it
 * with Wav. For returns keys in the same "step_" + kind form, so its result indexes Generate's
 * dictionary.
 */
using System;
using System.Collections.Generic;
using Godot;
using Elderfalls.Shared.Map;

namespace JuegoMmo;

/// <summary>Synthesized footsteps: one sound family per ground type, pitch-jittered per step.</summary>
public static class Footsteps
{
    /// <summary>
    /// Sample rate for both the synthesis time steps and the WAV MixRate, so playback speed
    /// matches.
    /// </summary>
    private const int Rate = 22050;
    public static readonly string[] Kinds = { "grass", "stone", "wood", "soft", "water" };

    /// <summary>
    /// Each branch yields an entry of Kinds, so the key always exists in Generate's banks; unlisted
    /// grounds fall back to soft.
    /// </summary>
    public static string For(Ground g) => "step_" + (g switch
    {
        Ground.Grass => "grass",
        Ground.Stone or Ground.Moss or Ground.Ruin => "stone",
        Ground.Wood or Ground.Reef => "wood",
        Ground.Sand or Ground.Slime or Ground.Desert => "soft",
        Ground.Water or Ground.DeepWater or Ground.Spring => "water",
        _ => "soft",
    });

    /// <summary>Key is "step_" + kind; four random takes each.</summary>
    public static Dictionary<string, List<AudioStream>> Generate()
    {
        // One generator is shared across all kinds, so reordering Kinds changes every take after
        // the first change.
        var rng = new Random(11);
        var banks = new Dictionary<string, List<AudioStream>>();
        foreach (var kind in Kinds)
        {
            var bank = new List<AudioStream>();
            for (int k = 0; k < 4; k++) bank.Add(Wav(Make(kind, rng)));
            banks["step_" + kind] = bank;
        }
        return banks;
    }

    private static float[] Make(string kind, Random rng)
    {
        float R() => (float)rng.NextDouble();
        // Each kind: a noise burst with its own body curve, a filter, and an
        // optional tone (wood tap, slime squelch).
        float dur = kind switch { "stone" => 0.07f, "wood" => 0.12f, "water" => 0.2f, _ => 0.1f };
        // tone is the low-pass coefficient, jittered ±15%: stone gets 0.47 to 0.63 and soft 0.068
        // to 0.092, a much darker sound.
        float tone = kind switch { "grass" => 0.22f, "stone" => 0.55f, "wood" => 0.16f, "soft" => 0.08f, _ => 0.30f } * (0.85f + R() * 0.3f);
        // Zero for grass and water, which skips the sine layer below.
        float toneFreq = kind switch { "wood" => 110f + R() * 40f, "stone" => 230f + R() * 60f, "soft" => 70f, _ => 0f };

        // Stone's 0.07 s gives 1543 samples, truncated from 1543.5.
        int n = (int)(Rate * dur);
        var s = new float[n];
        // peak starts just above zero so the normalization never divides by zero on a silent take.
        float prev = 0, toneP = 0, peak = 0.0001f;
        for (int i = 0; i < n; i++)
        {
            float t = (float)i / Rate;
            // Sharp attack, kind-specific body.
            float body = (1f - MathF.Exp(-t / 0.0030f)) * MathF.Exp(-t / (dur * 0.28f));
            float raw = R() * 2f - 1f;
            // One-pole low-pass; the kind sets its brightness, and water's
            // closes over the length of the step.
            float cut = kind == "water" ? tone * (1f - t / dur * 0.8f) : tone;
            prev += cut * (raw - prev);
            float v = kind switch
            {
                "stone" => (raw - prev) * 0.45f + prev * 0.5f,   // crunch, not thud
                "grass" => prev * (R() < 0.25f ? 1.4f : 0.7f),
                "water" => prev * (0.6f + 0.4f * MathF.Sin(t * MathF.Tau * (35f + R() * 4f))),
                _ => prev,
            };
            if (toneFreq > 0f)
            {
                // Phase is kept in cycles; multiplying by Tau turns it into radians for Sin.
                toneP += toneFreq / Rate;
                v += MathF.Sin(toneP * MathF.Tau) * MathF.Exp(-t / 0.025f) * (kind == "wood" ? 0.8f : 0.4f);
            }
            s[i] = v * body;
            peak = MathF.Max(peak, MathF.Abs(s[i]));
        }
        // Scales each take so its loudest sample is 0.8, leaving headroom.
        for (int i = 0; i < n; i++) s[i] *= 0.8f / peak;
        return s;
    }

    internal static AudioStreamWav Wav(float[] samples)
    {
        var data = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // Clamping before the cast keeps out-of-range samples from wrapping; bytes are stored
            // low first, as 16-bit WAV data expects.
            short v = (short)Math.Clamp(samples[i] * 32767f, short.MinValue, short.MaxValue);
            data[i * 2] = (byte)(v & 0xFF);
            data[i * 2 + 1] = (byte)((v >> 8) & 0xFF);
        }
        return new AudioStreamWav
        {
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = Rate,
            Stereo = false,
            Data = data,
        };
    }
}
