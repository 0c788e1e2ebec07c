using PacketParser;
using PacketParser.Packets;

public partial interface ProtocolBase
{
	/// <summary>
	/// ConnectionFlow calls this last, after updating its own counters and state.
	/// </summary>
	void HandlePacket(CapturedPacket tcpPacketIn);
}
