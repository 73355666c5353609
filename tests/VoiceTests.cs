using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Concentus;
using Concentus.Enums;
using Elderfalls.Server;
using Elderfalls.Shared;
using Godot;
using JuegoMmo;
using JuegoMmo.Net;

namespace Elderfalls.Tests;

/// <summary>La voz (mantener V, en línea) a través del servidor de prueba, y --voiceloop sin servidor.
/// El otro jugador es el protocolo mismo: un TcpClient que entra con Hello y manda y recibe VoiceData.</summary>
[Collection("GameData")]
public sealed class VoiceTests : GameTest, IDisposable
{
    const int Rate = 48000;
    StandInServer _server;
    string _data;

    /// <summary>
    /// This hides the base Dispose and calls it first. It then puts chat back on, because Online
    /// pressed Enter to turn it off and Settings.Current outlives the test.
    /// </summary>
    public new void Dispose()
    {
        base.Dispose();
        Settings.Current.ChatOn = true;
        _server?.Dispose();
        if (_data != null) Directory.Delete(_data, true);
    }

    [Fact]
    public void ATonePassesThroughTheServerBothWaysKeepingItsPitch()
    {
        using var peer = Online();

        // El juego habla: V pulsada, y el micro de prueba oye un tono de 440 Hz.
        Run("hold v");
        Until(() => peer.Received.OfType<VoiceData>().ToArray().Length >= 4);
        Run("release v");
        var voice = peer.Received.OfType<VoiceData>().ToArray();
        // Every voice message the peer receives carries the game's own id.
        Assert.All(voice, v => Assert.Equal(NetClient.Instance.MyId, v.Id));
        var decoder = OpusCodecFactory.CreateDecoder(Rate, 1);
        var heard = voice.SelectMany(v => v.Frames).SelectMany(f =>
        {
            // 960 samples at 48 kHz is one 20 ms Opus frame, the size each decode fills.
            var pcm = new float[960];
            int n = decoder.Decode(Convert.FromBase64String(f), pcm, 960, false);
            return pcm.Take(n);
        }).ToArray();
        // 1920 samples, two 960-sample frames or 40 ms at 48 kHz, are skipped so the codec's start
        // does not count. The pitch must be within 3% of the microphone tone.
        Assert.InRange(Pitch(heard[1920..], Rate) / Microphone.Pitch, 0.97, 1.03);

        // El otro habla: un tono de 523 Hz llega al generador que suena sobre su personaje.
        var encoder = OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        var opus = new byte[1000];
        // Three messages of four frames each. s carries on across frames, so the sine runs
        // continuously with no phase jump between frames.
        for (int p = 0, s = 0; p < 3; p++)
            peer.Send(new VoiceData(0, Enumerable.Range(0, 4).Select(_ =>
            {
                var pcm = Enumerable.Range(s, 960).Select(i => 0.3f * MathF.Sin(i * MathF.Tau * 523f / Rate)).ToArray();
                s += 960;
                return Convert.ToBase64String(opus, 0, encoder.Encode(pcm, 960, opus, opus.Length));
            }).ToArray()));
        AudioStreamGeneratorPlayback playback = null;
        // 3840 samples is one message (4 × 960). The test waits until all three messages have been
        // pushed.
        Until(() => (playback = Playback(Remote())) is { FramesPushed: >= 3 * 3840 });
        var played = playback.TakePushed().Select(f => f.X).ToArray();
        // Only the last two messages are measured, which leaves out the decoder's start.
        Assert.InRange(Pitch(played[^(2 * 3840)..], Rate) / 523, 0.97, 1.03);
        Assert.Contains("Voz: Bruno", Run("screen"));
        Assert.Empty(Errors);
    }

    [Fact]
    public void NoVoiceIsSentWithoutVOrWithVoiceOff()
    {
        using var peer = Online();
        Steps(40);                                          // sin V
        Settings.Current.VoiceOn = false;
        try { Run("hold v"); Steps(40); Run("release v"); } // V pulsada, voz apagada
        finally { Settings.Current.VoiceOn = true; }
        // Lo que el juego mandó antes llega antes que esta frase: si no hay voz delante, no se mandó.
        NetClient.Instance.SendChat("fin");
        Until(() => peer.Received.Any(m => m is ChatMessage { Text: "fin" }));
        Assert.Empty(peer.Received.OfType<VoiceData>().ToArray());
        Assert.Empty(Errors);
    }

    [Fact]
    public void VoiceloopPlaysTheToneBackWithoutServer()
    {
        Start("--voiceloop");
        Run("press Entrar al juego", "press Jugar sin conexión", "press Jugar sin conexión");
        Frames(45);
        var me = Tree.GetFirstNodeInGroup("player");
        var playback = Playback(me);
        Assert.True(me.FindChildren("*", "AudioStreamPlayer3D", true, false).Cast<AudioStreamPlayer3D>().Single().Playing);
        // At least four messages' worth of samples must have been pushed before measuring.
        Assert.True(playback.FramesPushed >= 4 * 3840);
        // The first 3840 samples are skipped. The voiceloop tone is expected at 330 Hz within 3%.
        Assert.InRange(Pitch(playback.TakePushed().Select(f => f.X).ToArray()[3840..], Rate) / 330, 0.97, 1.03);
        Assert.Empty(Errors);
    }

    // ---------------------------------------------------------------------------------------------

    /// <summary>El servidor de prueba, dos cuentas, el juego dentro con la primera y el otro jugador con la segunda, viéndose.</summary>
    Peer Online()
    {
        _data = Directory.CreateTempSubdirectory("elderfalls-voz-").FullName;
        _server = new StandInServer(0, _data);
        _server.Start();
        string server = $"127.0.0.1:{_server.Port}";
        foreach (var (number, name) in new[] { (1234567L, "Lira"), (7654321L, "Bruno") })
        {
            AccountClient.RequestAsync(server, new CreateAccount(number, "contraseña", 33, "", "")).Wait();
            AccountClient.RequestAsync(server, new CreateCharacter(number, "contraseña", name, 0, 0, 0, 33, "", "")).Wait();
        }
        Start($"--server={server}", "--account=1234567", "--name=Lira", "--password=contraseña");
        Until(() => NetClient.Instance is { MyId: > 0 });
        var peer = new Peer(_server.Port);
        peer.Send(new Hello("Bruno", 33, "contraseña", 7654321));
        Until(() => Remote() != null);
        Run("enter");                                       // Enter con la línea vacía apaga el chat: el teclado es del juego
        Assert.False(Hud.Typing);
        return peer;
    }

    /// <summary>Fotogramas, con tiempo real de por medio: la red contesta en milisegundos.</summary>
    void Steps(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Frames(1);
            // The short sleep gives the server and socket threads real time between frames.
            Thread.Sleep(5);
        }
    }

    /// <summary>Fotogramas hasta que se cumpla: diez segundos de juego, y diez de reloj como poco si la máquina va cargada.</summary>
    void Until(Func<bool> done)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // It runs at least 600 frames and at least 10 s of wall time, and stops as soon as done()
        // holds.
        for (int i = 0; (i < 600 || clock.Elapsed.TotalSeconds < 10) && !done(); i++) Steps(1);
        Assert.True(done(), "no llegó a tiempo");
    }

    RemotePlayer Remote() => Tree.Root.FindChildren("*", "", true, false).OfType<RemotePlayer>().SingleOrDefault();

    static AudioStreamGeneratorPlayback Playback(Node speaker) =>
        speaker.FindChildren("*", "AudioStreamPlayer3D", true, false).Cast<AudioStreamPlayer3D>().SingleOrDefault()
            ?.GetStreamPlayback() as AudioStreamGeneratorPlayback;

    /// <summary>La frecuencia dominante entre 50 y 2000 Hz (Goertzel, de 1 en 1 Hz).</summary>
    static double Pitch(float[] x, int rate)
    {
        double best = 0, pitch = 0;
        for (int f = 50; f <= 2000; f++)
        {
            // Goertzel: c = 2cos(2πf/rate). Each pass over x keeps the last two states, and power
            // is the energy at f. The scan covers 1951 frequencies, each a full pass over the
            // samples.
            double c = 2 * Math.Cos(2 * Math.PI * f / rate), s1 = 0, s2 = 0;
            foreach (float v in x) (s1, s2) = (v + c * s1 - s2, s1);
            double power = s1 * s1 + s2 * s2 - c * s1 * s2;
            if (power > best) (best, pitch) = (power, f);
        }
        return pitch;
    }
}
