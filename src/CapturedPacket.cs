using System.Net;
using System.Net.NetworkInformation;

/// <summary>
/// A frame of a capture with what its parsed packets tell: the flow key, the endpoints and where
/// the transport payload lies in the frame bytes. Frames without TCP or UDP over IP have no
/// connection.
/// </summary>
public sealed class CapturedPacket
{
	private readonly Frame2 frame;
	private readonly PacketParser.Frame parsedFrame;
	private readonly Connection connection;
	private readonly IPEndPoint sourceEndpoint;
	private readonly IPEndPoint destinationEndpoint;
	private readonly PacketParser.Packets.TcpPacket tcpPacket;
	private readonly int payloadOffset;
	private int payloadLength;

	public CapturedPacket(Frame2 frame, PacketParser.Frame parsedFrame)
	{
		this.frame = frame;
		this.parsedFrame = parsedFrame;
		PacketDotNet.TransportPacket transport = parsedFrame.Transport;
		if (transport != null)
		{
			Connection.TransportProtocol protocol = Connection.TransportProtocol.UDP;
			if (transport is PacketDotNet.TcpPacket)
			{
				protocol = Connection.TransportProtocol.TCP;
				tcpPacket = new PacketParser.Packets.TcpPacket((PacketDotNet.TcpPacket)transport);
			}
			sourceEndpoint = new IPEndPoint(parsedFrame.Ip.SourceAddress, transport.SourcePort);
			destinationEndpoint = new IPEndPoint(parsedFrame.Ip.DestinationAddress, transport.DestinationPort);
			connection = new Connection(sourceEndpoint, destinationEndpoint, protocol);
			// A packet without payload may have no payload segment: its payload starts after the header.
			PacketDotNet.Utils.ByteArraySegment payload = transport.PayloadDataSegment;
			payloadOffset = payload == null ? transport.HeaderSegment.Offset + transport.HeaderSegment.Length : payload.Offset;
			payloadLength = payload == null ? 0 : payload.Length;
		}
	}

	public Frame2 GetFrame()
	{
		return frame;
	}

	public Packet GetPacket()
	{
		return frame.GetPacket();
	}

	public PacketParser.Frame GetParsedFrame()
	{
		return parsedFrame;
	}

	public Connection GetConnection()
	{
		return connection;
	}

	public IPEndPoint GetSourceEndpoint()
	{
		return sourceEndpoint;
	}

	public IPEndPoint GetDestinationEndpoint()
	{
		return destinationEndpoint;
	}

	public PacketParser.Packets.TcpPacket GetTcpPacket()
	{
		return tcpPacket;
	}

	public PacketDotNet.IPPacket GetIpPacket()
	{
		return parsedFrame.Ip;
	}

	/// <summary>
	/// Offset of the transport payload in the frame bytes.
	/// </summary>
	public int GetPayloadOffset()
	{
		return payloadOffset;
	}

	public int GetPayloadLength()
	{
		return payloadLength;
	}

	/// <summary>
	/// The Ethernet source address, or an empty address on other links.
	/// </summary>
	public PhysicalAddress GetSourceMac()
	{
		return parsedFrame.Ethernet == null ? PhysicalAddress.None : parsedFrame.Ethernet.SourceHardwareAddress;
	}

	public PhysicalAddress GetDestinationMac()
	{
		return parsedFrame.Ethernet == null ? PhysicalAddress.None : parsedFrame.Ethernet.DestinationHardwareAddress;
	}

	/// <summary>
	/// A copy whose payload is cut to at most maxLength bytes.
	/// </summary>
	public CapturedPacket CutPayload(int maxLength)
	{
		CapturedPacket copy = (CapturedPacket)MemberwiseClone();
		if (copy.payloadLength > maxLength)
		{
			copy.payloadLength = maxLength;
		}
		return copy;
	}
}
