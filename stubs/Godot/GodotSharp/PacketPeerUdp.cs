namespace Godot;

public partial class PacketPeerUdp : PacketPeer
{
    public Error Bind(int port, string bindAddress = "*", int recvBufSize = 65536) => default;
    public void Close() { }
    public string GetPacketIP() => default;
    public void SetBroadcastEnabled(bool enabled) { }
    public Error SetDestAddress(string host, int port) => default;
}
