/*
 * Acts as a second player against a local test server, exchanging protocol messages one line each.
 * A background thread reads lines, decodes them and queues only those that decode. Received takes
 * a snapshot of that queue in arrival order, while Send encodes and writes a line on the caller's
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Elderfalls.Shared;

namespace Elderfalls.Tests;

/// <summary>Otro jugador en el servidor de prueba: habla el protocolo por su propia conexión, una línea por mensaje.</summary>
public sealed class Peer : IDisposable
{
    /// <summary>
    /// NoDelay sends each short line at once instead of holding it back to batch with later writes.
    /// </summary>
    private readonly TcpClient _tcp = new() { NoDelay = true };
    private readonly StreamWriter _writer;
    /// <summary>
    /// A concurrent queue, because the reader thread enqueues while the test thread reads Received.
    /// </summary>
    private readonly ConcurrentQueue<Message> _inbox = new();

    public Peer(int port)
    {
        _tcp.Connect("127.0.0.1", port);
        var stream = _tcp.GetStream();
        // No byte-order mark, so the first line starts with the JSON itself; AutoFlush and a "\n"
        // newline put each message on the wire as one finished line.
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var reader = new StreamReader(stream, Encoding.UTF8);
        // A background thread, so a reader still blocked on ReadLine does not keep the test
        // process alive.
        new Thread(() =>
        {
            // Closing or disposing the connection ends the loop through these exceptions without
            // failing the test.
            try
            {
                // ReadLine yields null at end of stream, which ends the loop; lines that Decode
                // turns into null are dropped.
                while (reader.ReadLine() is { } line)
                    if (Protocol.Decode(line) is { } m) _inbox.Enqueue(m);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Lo recibido hasta ahora, en orden.</summary>
    public Message[] Received => _inbox.ToArray();

    public void Send(Message m) => _writer.WriteLine(Protocol.Encode(m));

    public void Dispose() => _tcp.Dispose();
}
