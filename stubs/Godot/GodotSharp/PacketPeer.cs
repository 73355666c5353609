namespace Godot;

public partial class PacketPeer : RefCounted
{
    public int GetAvailablePacketCount() => default;
    public byte[] GetPacket() => default;
    public Error PutPacket(byte[] buffer) => default;
}
