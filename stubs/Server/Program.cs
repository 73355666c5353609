// Servidor de prueba: un sustituto sencillo del servidor del juego y de las cuentas, no el servidor de verdad.
// Solo lee los argumentos y tiene en marcha un StandInServer (en 127.0.0.1) hasta que lo paran.
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Elderfalls.Server;

internal static class Program
{
    private const string Usage = "Uso: ElderfallsServer [--port=7171] [--data=CARPETA] [--map=RUTA]";

    private static async Task<int> Main(string[] args)
    {
        int port = 7171;
        string data = Path.Combine(Path.GetTempPath(), "elderfalls-servidor-de-prueba");
        string map = null;
        foreach (string arg in args)
        {
            if (arg.StartsWith("--port=") && int.TryParse(arg["--port=".Length..], out int p) && p is >= 0 and <= 65535)
                port = p;
            else if (arg.StartsWith("--data=") && arg.Length > "--data=".Length)
                data = arg["--data=".Length..];
            else if (arg.StartsWith("--map=") && arg.Length > "--map=".Length)
                map = arg["--map=".Length..];
            else
            {
                Console.Error.WriteLine($"Argumento no válido: {arg}");
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }
        map ??= StandInServer.DefaultMapPath();

        using var server = new StandInServer(port, data, map);
        try
        {
            server.Start();
        }
        catch (SocketException e)
        {
            Console.Error.WriteLine($"No se pudo abrir el puerto {port}: {e.Message}");
            return 1;
        }
        Console.WriteLine($"Servidor de prueba en 127.0.0.1:{server.Port}");
        Console.WriteLine(File.Exists(map) ? $"Mapa: {map}" : $"Mapa: {map} no existe; uno nuevo en blanco.");
        Console.WriteLine($"Cuentas en: {Path.GetFullPath(data)}");

        // Hasta Ctrl+C o SIGTERM; al salir se guarda dónde está cada jugador.
        var stopped = new TaskCompletionSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        await stopped.Task;
        Console.WriteLine("Servidor de prueba parado.");
        return 0;

        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stopped.TrySetResult();
        }
    }
}
