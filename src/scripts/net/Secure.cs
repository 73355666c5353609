using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace JuegoMmo.Net;

// TLS for links to the hosted server. Trust is certificate pinning, not a
// CA chain: the fingerprint a client trusts is the SHA-256 of the server's
// public key itself.
//
// Links to any other host stay plain.
public static class Secure
{
    public const string OfficialHost = "203.0.113.10";
    public const string OfficialServer = OfficialHost + ":7171";

    // SHA-256 of the server's public key info (DER), as base64.
    // Regenerate only together with a server that carries the matching key.
    private const string Pin = "lXKgkzLhfS28VwhBP+UhlYk3fp6capZ1IlZvlInr35o=";

    // The TLS stream when the destination is the hosted server, otherwise the
    // raw socket - both are read and written as plain streams.
    public static async Task<Stream> OpenAsync(TcpClient tcp, string host, CancellationToken token = default)
    {
        NetworkStream raw = tcp.GetStream();
        // Compared as an exact string, so only this literal address gets TLS.
        if (host != OfficialHost) return raw;

        // Disposing the returned stream also closes the socket's stream.
        SslStream ssl = new(raw, leaveInnerStreamOpen: false);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = "Elderfalls",
            RemoteCertificateValidationCallback = (_, cert, _, _) => cert != null && Matches(cert),
        }, token);
        return ssl;
    }

    private static bool Matches(X509Certificate cert)
    {
        using X509Certificate2 c = new(cert);
        // Hashing the key rather than the whole certificate keeps the pin valid when a certificate
        // is reissued with the same key.
        string spki = System.Convert.ToBase64String(SHA256.HashData(c.PublicKey.ExportSubjectPublicKeyInfo()));
        return spki == Pin;
    }
}
