/*
 * Exercises the account client and the account rules. The two network tests open a loopback
 * TcpListener on port 0 so the OS picks a free port. In the first, a minimal server task reads one
 * request line, answers with an encoded reply and checks that nothing more arrives. The second
 * stops the listener before connecting, so the connection is refused. The remaining tests pass
 * sample inputs to AccountRules and expect a parsed number, a grouped format or an exact error
 * text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Elderfalls.Shared;
using JuegoMmo.Net;

namespace Elderfalls.Tests;

public class AccountTests
{
    [Fact]
    public async Task RequestSendsOneLineAndReturnsTheReply()
    {
        // Port 0 lets the OS choose a free port, and reading LocalEndpoint after Start gives the
        // actual number to hand to the client.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var request = new AccountLogin(1234567, "contraseña", 33, "", "");
        var reply = new CharacterList(1234567, [new CharacterInfo("Lira Sombra", 3, 0, 1, 2, 0)], 5, "");

        // El servidor: lee una línea, contesta y mira que no llegue nada más.
        Task<(string First, string Next)> server = Task.Run(async () =>
        {
            using TcpClient client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // UTF8Encoding(false) writes no byte-order mark, so the reply line starts with the
            // encoded message itself. AutoFlush pushes each line out at once instead of leaving it
            // in the buffer while the client waits.
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            string first = await reader.ReadLineAsync();
            await writer.WriteLineAsync(Protocol.Encode(reply));
            // ReadLineAsync returns null only at end of stream, so a null second read shows the
            // client sent nothing after its one line and then closed the connection.
            return (first, await reader.ReadLineAsync());
        });

        Message result = await AccountClient.RequestAsync($"127.0.0.1:{port}", request);
        // Awaiting the server task after the client call also rethrows anything that failed inside
        // it.
        var (first, next) = await server;
        listener.Stop();

        Assert.Equal(request, Protocol.Decode(first));
        Assert.Null(next);
        Assert.Equal(Protocol.Encode(reply), Protocol.Encode(result));
    }

    [Fact]
    public async Task RequestWithNobodyListeningIsAnAccountError()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener frees the port, so the request below finds nobody there, and
        // RequestAsync must return an AccountError rather than throw.
        listener.Stop();

        Message result = await AccountClient.RequestAsync($"127.0.0.1:{port}", new AccountLogin(1234567, "contraseña", 33, "", ""));

        Assert.Equal(new AccountError("No se pudo conectar con el servidor. ¿Está bien la dirección?"), result);
    }

    /// <summary>
    /// Input is trimmed first, so the padded ten-digit case parses. Five or eleven digits, a
    /// leading zero or a letter all give null.
    /// </summary>
    [Theory]
    [InlineData("1234567", 1234567L)]
    [InlineData(" 9876543210 ", 9876543210L)]
    [InlineData("12345", null)]
    [InlineData("12345678901", null)]
    [InlineData("0123456", null)]
    [InlineData("12a4567", null)]
    public void ParseNumberTakesSixToTenDigitsNotStartingWithZero(string text, long? expected)
    {
        Assert.Equal(expected, AccountRules.ParseNumber(text));
    }

    [Theory]
    [InlineData(1234567L, "1 234 567")]
    [InlineData(123456L, "123 456")]
    public void FormatGroupsDigitsByThree(long number, string expected)
    {
        // Digits are grouped in threes from the right: 1234567 becomes 1 234 567, and a six-digit
        // number gets a single space.
        Assert.Equal(expected, AccountRules.Format(number));
    }

    [Fact]
    public void RandomNumberIsAValidNumber()
    {
        // The seeded Random makes the drawn number the same on every run. Printing it and parsing
        // it back must give the same value, which means it meets every ParseNumber rule.
        long number = AccountRules.RandomNumber(new Random(7));
        Assert.Equal(number, AccountRules.ParseNumber(number.ToString()));
    }

    [Theory]
    [InlineData("1234567", "La contraseña debe tener al menos 8 caracteres.")]
    [InlineData("12345678", null)]
    public void CheckPasswordWantsEightCharacters(string password, string expected)
    {
        Assert.Equal(expected, AccountRules.CheckPassword(password));
    }

    [Theory]
    [InlineData("  juan   del BOSQUE ", "Juan Del Bosque")]
    [InlineData("   ", "")]
    public void NormalizeNameCapitalizesEachWord(string name, string expected)
    {
        // Outer and repeated spaces collapse, and each word gets an upper-case first letter with
        // the rest lower-cased. A name of only spaces becomes empty.
        Assert.Equal(expected, AccountRules.NormalizeName(name));
    }

    [Theory]
    [InlineData("Lira Sombra", null)]
    [InlineData("", "Escribe el nombre de tu personaje.")]
    [InlineData("Al", "El nombre debe tener de 3 a 20 caracteres.")]
    [InlineData("Juan Del Bosque Grande", "El nombre debe tener de 3 a 20 caracteres.")]
    [InlineData("R2d2", "El nombre solo puede llevar letras y espacios.")]
    public void CheckNameWantsThreeToTwentyLetters(string name, string expected)
    {
        // An empty name gets its own message, separate from the length rule. "Juan Del Bosque
        // Grande" has 22 characters, over the limit of 20, while "R2d2" is long enough but
        // contains digits.
        Assert.Equal(expected, AccountRules.CheckName(name));
    }
}
