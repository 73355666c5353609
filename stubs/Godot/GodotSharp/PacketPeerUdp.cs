using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Godot;

/// <summary>A real UDP socket on loopback. Whatever the destination, packets go to 127.0.0.1 unless it is already
/// a 127.0.0.0/8 address: a broadcast, private or public address is delivered to 127.0.0.1 on the same port,
/// so no traffic leaves this machine.</summary>
public partial class PacketPeerUdp : PacketPeer
{
    private UdpClient _socket;
    private IPEndPoint _destination;
    private bool _broadcast, _toBroadcast;
    private readonly Queue<(byte[] Data, IPEndPoint From)> _received = new();
    private IPEndPoint _lastFrom;

    /// <summary>Binds on 127.0.0.1 (port 0: one the system picks).</summary>
    public Error Bind(int port, string bindAddress = "*", int recvBufSize = 65536)
    {
        if (_socket != null) return Errors.AlreadyInUse;
        try
        {
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            _socket.Client.ReceiveBufferSize = recvBufSize;
            _socket.EnableBroadcast = _broadcast;
            return Error.Ok;
        }
        catch (SocketException) { _socket = null; return Errors.CantCreate; }
    }

    public void Close()
    {
        _socket?.Dispose();
        _socket = null;
        _received.Clear();
    }

    public string GetPacketIP() => _lastFrom?.Address.ToString() ?? "";

    public void SetBroadcastEnabled(bool enabled)
    {
        _broadcast = enabled;
        if (_socket != null) _socket.EnableBroadcast = enabled;
    }

    public Error SetDestAddress(string host, int port)
    {
        IPAddress address = IPAddress.TryParse(host, out IPAddress parsed) && parsed.AddressFamily == AddressFamily.InterNetwork
            && parsed.GetAddressBytes()[0] == 127 ? parsed : IPAddress.Loopback;
        if (port < 0 || port > 65535) return Errors.InvalidParameter;
        _destination = new IPEndPoint(address, port);
        _toBroadcast = host == "255.255.255.255";
        return Error.Ok;
    }

    internal override int AvailablePackets()
    {
        while (_socket != null && _socket.Available > 0)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            try { _received.Enqueue((_socket.Receive(ref from), from)); }
            catch (SocketException) { } // e.g. a port that refused an earlier packet
        }
        return _received.Count;
    }

    internal override byte[] NextPacket()
    {
        if (AvailablePackets() == 0) return [];
        (byte[] data, _lastFrom) = _received.Dequeue();
        return data;
    }

    /// <summary>Sends to the destination (binding to a free loopback port first if not bound yet); a broadcast
    /// needs SetBroadcastEnabled(true), as on a real socket.</summary>
    internal override Error SendPacket(byte[] buffer)
    {
        if (_destination == null) return (Error)3; // unconfigured
        if (_toBroadcast && !_broadcast) return Errors.Failed;
        if (_socket == null && Bind(0) != Error.Ok) return Errors.CantCreate;
        try { _socket.Send(buffer, buffer.Length, _destination); return Error.Ok; }
        catch (SocketException) { return Errors.Unavailable; }
    }
}
