namespace Godot;

public static partial class IP
{
    /// <summary>Loopback only: no traffic leaves this machine.</summary>
    public static string[] GetLocalAddresses() => ["127.0.0.1"];
}
