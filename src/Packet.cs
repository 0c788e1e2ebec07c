using System;

/// <summary>
/// One record of a capture file: where it starts, its number and time, and its lengths.
/// </summary>
public sealed class Packet
{
	private readonly IFrameSource source;
	private readonly long byteOffset;
	private readonly int index;
	private readonly DateTime timestamp;
	private readonly uint capturedLength;
	private readonly uint originalLength;

	public Packet(IFrameSource source, long byteOffset, int index, DateTime timestamp, uint capturedLength, uint originalLength)
	{
		this.source = source;
		this.byteOffset = byteOffset;
		this.index = index;
		this.timestamp = timestamp;
		this.capturedLength = capturedLength;
		this.originalLength = originalLength;
	}

	/// <summary>
	/// The file or pcapng interface that the record came from, with its link type.
	/// </summary>
	public IFrameSource GetSource()
	{
		return source;
	}

	/// <summary>
	/// Offset of the record's header in its file.
	/// </summary>
	public long ByteOffset()
	{
		return byteOffset;
	}

	/// <summary>
	/// The record's number in the read that produced it, counting from 1.
	/// </summary>
	public int GetIndex()
	{
		return index;
	}

	public DateTime GetTimestamp()
	{
		return timestamp;
	}

	public uint CapturedLength
	{
		get { return capturedLength; }
	}

	public uint GetOriginalLength()
	{
		return originalLength;
	}
}
