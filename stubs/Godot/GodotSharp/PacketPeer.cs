namespace Godot;

public partial class PacketPeer : RefCounted
{
    public int GetAvailablePacketCount() => AvailablePackets();
    public byte[] GetPacket() => NextPacket();
    public Error PutPacket(byte[] buffer) => SendPacket(buffer);

    // What a kind of peer does (PacketPeerUdp: a UDP socket).
    internal virtual int AvailablePackets() => 0;
    internal virtual byte[] NextPacket() => null;
    internal virtual Error SendPacket(byte[] buffer) => Errors.Unavailable;
}
