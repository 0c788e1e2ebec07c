using System;
using System.IO;

/// <summary>
/// A record of a capture file and its frame bytes.
/// </summary>
public sealed class Frame2
{
	/// <summary>
	/// How far a record's time may lie outside the times read so far before its header counts as
	/// corrupt.
	/// </summary>
	public static readonly TimeSpan AllowedTimeDeviation = TimeSpan.FromDays(7.0);

	private readonly CaptureFile2 captureFile;
	private readonly Packet packet;
	private readonly byte[] data;
	private readonly DateTime timestamp;

	public Frame2(CaptureFile2 captureFile, Packet packet, byte[] data, DateTime timestamp)
	{
		this.captureFile = captureFile;
		this.packet = packet;
		this.data = data;
		this.timestamp = timestamp;
	}

	public CaptureFile2 GetCaptureFile()
	{
		return captureFile;
	}

	public Packet GetPacket()
	{
		return packet;
	}

	public byte[] GetData()
	{
		return data;
	}

	public DateTime GetTimestamp()
	{
		return timestamp;
	}

	/// <summary>
	/// The little-endian record header that a writer puts before the frame bytes: for pcap the
	/// 16-byte record header, for pcapng the Enhanced Packet Block up to its packet data, with the
	/// block's total length counting the padded data and the trailing length field.
	/// </summary>
	public byte[] ToByteArray(bool useNanoseconds, bool pcapNg, uint interfaceIndex)
	{
		long ticks = timestamp.Subtract(BinaryHelpers.UnixEpoch).Ticks;
		using (var header = new MemoryStream())
		using (var writer = new BinaryWriter(header))
		{
			if (pcapNg)
			{
				// The interfaces are written without a time resolution option, so microseconds.
				long microseconds = ticks / 10L;
				writer.Write((uint)CaptureFile.RecordBlock.PcapNgBlockType.EnhancedPacket);
				writer.Write((uint)(32 + ((data.Length + 3) & ~3)));
				writer.Write(interfaceIndex);
				writer.Write((uint)(microseconds >> 32));
				writer.Write((uint)microseconds);
			}
			else
			{
				long fraction = ticks % TimeSpan.TicksPerSecond;
				writer.Write((uint)(ticks / TimeSpan.TicksPerSecond));
				writer.Write((uint)(useNanoseconds ? fraction * 100L : fraction / 10L));
			}
			writer.Write((uint)data.Length);
			writer.Write(packet.GetOriginalLength());
			writer.Flush();
			return header.ToArray();
		}
	}
}
