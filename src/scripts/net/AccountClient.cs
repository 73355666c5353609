using Elderfalls.Shared;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace JuegoMmo.Net;

/// <summary>Abre una conexión hasta el servidor (puerto 7171 si no lo da) y manda UN mensaje, leyendo la
/// respuesta. Pensado para que se llame fuera del hilo principal de Godot (así esperar el servidor no congela
/// el juego).</summary>
public static class AccountClient
{
    public static async Task<Message> RequestAsync(string server, Message request)
    {
        string[] hostPort = server.Trim().Split(':');
        // "host:7000" gives 7000; "host" alone or a non-numeric port gives 7171.
        int port = hostPort.Length > 1 && int.TryParse(hostPort[1], out int parsed) ? parsed : 7171;

        try
        {
            // One eight-second budget covers connecting, opening the stream and reading the reply;
            // expiry lands in the OperationCanceledException branch.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var tcp = new TcpClient { NoDelay = true };
            await tcp.ConnectAsync(hostPort[0], port, cts.Token);
            Stream stream = await Secure.OpenAsync(tcp, hostPort[0], cts.Token);
            // No byte-order mark, so the first line starts with protocol text; AutoFlush sends the
            // request before the reply is awaited.
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            await writer.WriteLineAsync(Protocol.Encode(request));

            using var reader = new StreamReader(stream, Encoding.UTF8);
            string line = await reader.ReadLineAsync(cts.Token);
            return line == null ? new AccountError("El servidor no ha contestado: puede que tenga otra versión del juego.") : Protocol.Decode(line) ?? new AccountError("El servidor no ha contestado: puede que tenga otra versión del juego.");
        }
        catch (OperationCanceledException)
        {
            return new AccountError("El servidor no contesta. ¿Está bien la dirección?");
        }
        catch (Exception)
        {
            return new AccountError("No se pudo conectar con el servidor. ¿Está bien la dirección?");
        }
    }
}
