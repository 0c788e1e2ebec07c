/*
 * Reads a pcapng capture. The constructor walks the header blocks once, collecting each section's
 * byte order and interface descriptions, and remembers where the first packet block begins.
 * ReadFrame and GetFirstPacket then read frames through ReadPacketFrame, which skips any
 * non-packet blocks (taking up a new section when a section header appears) and parses the next
 * packet block into a Frame2 tied to its interface. Each nested block class reads one block from
 * the stream's current position, so every read must start exactly at a block's type field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PcapFileHandler;
using PacketParser.Utils;

internal sealed partial class CaptureFile : CaptureFile2
{
	/// <summary>
	/// Sections in the order their headers were read, which is ascending file offset; FindSectionAt
	/// relies on that order.
	/// </summary>
	private List<Section> sections;
	/// <summary>
	/// Stream position of the type field of the first packet block, returned as the start offset
	/// for frame reading.
	/// </summary>
	private int dataOffset;

	internal CaptureFile(string relativeFilePath, int index = 0)
		: base(relativeFilePath, index)
	{
		sections = new List<Section>();
		// The header walk uses its own stream, which is closed before any frame is read.
		using (FileStream fileStream = GetFileInfo().OpenRead())
		{
			// The type is read little-endian before the byte order is known; the section header
			// type's bytes read the same in both orders, so the check holds either way.
			uint blockType = ReadUInt32(fileStream, false);
			if (blockType != (uint)RecordBlock.PcapNgBlockType.SectionHeader)
			{
				throw new InvalidDataException("Does not appear to be a valid pcapng file.");
			}

			// The header block picks the byte order from its magic, and every later read in this
			// section uses it.
			SectionHeaderBlock shBlock = new SectionHeaderBlock(fileStream, blockType);

			// The first section starts at offset 0 because the file must open with its header.
			Section currentSection = new Section();
			currentSection.SetBigEndian(shBlock.IsBigEndian());
			currentSection.SetOffset(0L);
			currentSection.SetCapture(this);
			sections.Add(currentSection);
			// Non-packet blocks are consumed until one of the packet block types 6, 2 or 3 shows
			// up; that block is left unparsed here.
			while (true)
			{
				blockType = ReadUInt32(fileStream, currentSection.IsBigEndian());
				if (blockType == 6u || blockType == 2u || blockType == 3u)
				{
					// Subtracting 4 steps back over the type just read, so the offset is the block
					// start and a reader placed there reads the type again.
					dataOffset = (int)fileStream.Position - 4;
					break;
				}
				// ReadBlock may replace currentSection when another section header appears before
				// any packet.
				this.ReadBlock(blockType, fileStream, ref currentSection);
			}
		}
	}

	/// <summary>
	///  Reads the type of the next pcapng block. Each block starts with 4 bytes that describe the type of block.
	/// </summary>
	/// <param name="fileStream">Stream of the binary file</param>
	/// <param name="isBigEndian">Determines the endianness</param>
	/// <returns>Type of the next pcapng block (header or packet)</returns>
	private static uint ReadUInt32(FileStream fileStream, bool isBigEndian)
	{
		// Reads exactly 4 bytes and advances the stream past them.
		return ByteConverter.ToUInt32(CaptureFile2.ReadBytes(fileStream, 4), 0, 4, isBigEndian);
	}

	public override int GetStartOffset()
	{
		return dataOffset;
	}

	public override bool IsPcapNg
	{
		get
		{
			return true;
		}
	}

	/// <summary>
	/// Returns the last section whose header offset is at or before pos, which with ascending order
	/// is the section containing pos. Example: sections at 0 and 5000 with pos 7200 give the
	/// second; null comes back only for a pos before the first header.
	/// </summary>
	private Section FindSectionAt(long pos)
	{
		Section found = null;

		foreach (Section section in sections)
		{
			if (section.GetOffset() <= pos)
			{
				found = section;
			}
		}

		return found;
	}

	/// <summary>
	/// Called with the block type already read, so each block constructor takes the position minus
	/// 4 as the block start. Interface descriptions join the current section, a section header
	/// starts a new section, and any other non-packet block is read only to move past it. Equality
	/// checks keep a block that is read a second time from being added twice.
	/// </summary>
	private void ReadBlock(uint blockType, FileStream fileStream, ref Section currentSection)
	{
		if (blockType == (uint)RecordBlock.PcapNgBlockType.InterfaceDescription)
		{
			InterfaceBlock idBlock = new InterfaceBlock(fileStream, blockType, currentSection.IsBigEndian());
			// The entry's index in the list becomes the interface id that packet blocks use to
			// refer to it, so entries must be added in file order.
			InterfaceEntry entry = new InterfaceEntry(currentSection, idBlock);
			if (!currentSection.GetInterfaces().Contains(entry))
			{
				currentSection.GetInterfaces().Add(entry);
				return;
			}
		}
		else if (blockType == (uint)RecordBlock.PcapNgBlockType.SectionHeader)
		{
			// Start of the header block, used as the section's offset and its identity.
			long position = fileStream.Position - 4L;
			SectionHeaderBlock shBlock = new SectionHeaderBlock(fileStream, blockType);

			Section section = new Section();
			section.SetBigEndian(shBlock.IsBigEndian());
			section.SetOffset(position);
			section.SetCapture(this);
			if (!this.sections.Contains(section))
			{
				this.sections.Add(section);
				currentSection = section;
				return;
			}
		}
		else
		{
			// Both callers stop at packet types before calling here, so this branch only guards
			// against a packet block being handled as metadata.
			if (blockType == 6 || blockType == 2 || blockType == 3)
			{
				throw new ArgumentException("The blocktype must not appear before the first Enhanced Packet Block.");
			}
			// The parsed block is discarded; constructing it moves the stream past the body and
			// the trailing length.
			new RecordBlock(fileStream, blockType, currentSection.IsBigEndian());
		}
	}

	/// <summary>
	/// The section is chosen from the stream position before the next block, so the stream must sit
	/// at a block start.
	/// </summary>
	protected override Frame2 ReadFrame(FileStream fileStream, int index)
	{
		Section section = this.FindSectionAt(fileStream.Position);
		PacketBlock packetBlock;
		return this.ReadPacketFrame(fileStream, index, ref section, out packetBlock);
	}

	protected Frame2 ReadPacketFrame(FileStream fileStream, int index, ref Section section, out PacketBlock packetBlock)
	{
		// Blocks before the next packet block, such as a new section header or an interface
		// description, are handled first so the section and its interface list are current when
		// the packet is parsed.
		uint blockType = ReadUInt32(fileStream, section.IsBigEndian());
		while (blockType != 6u && blockType != 2u && blockType != 3u)
		{
			this.ReadBlock(blockType, fileStream, ref section);
			blockType = ReadUInt32(fileStream, section.IsBigEndian());
		}

		packetBlock = new PacketBlock(fileStream, blockType, section.IsBigEndian());
		// The capture's time range grows with the packets read, as in the pcap reader.
		if (GetTimeStart() == DateTime.MinValue || packetBlock.GetTimestamp() < GetTimeStart())
		{
			SetTimeStart(packetBlock.GetTimestamp());
		}
		if (packetBlock.GetTimestamp() > GetTimeEnd())
		{
			SetTimeEnd(packetBlock.GetTimestamp());
		}
		// The id indexes the section's interface list; a simple packet block has id 0 and so needs
		// at least one interface.
		if (packetBlock.GetInterfaceId() >= (uint)section.GetInterfaces().Count)
		{
			throw new InvalidDataException("Packet block refers to an unknown interface: " + packetBlock.GetInterfaceId());
		}
		// The packet keeps the interface entry, which carries the link type and capture file, and
		// the block offset, so the frame can be located again.
		Packet packet = new Packet(section.GetInterfaces()[(int)packetBlock.GetInterfaceId()], packetBlock.GetBlockOffset(), index, packetBlock.GetTimestamp(), packetBlock.GetCapturedLength(), packetBlock.GetOriginalLength());
		return new Frame2(this, packet, packetBlock.GetPacketData(), packetBlock.GetTimestamp());
	}

	public override Packet GetFirstPacket()
	{
		// A fresh stream is opened on each call, so another reader's position is not disturbed.
		using (FileStream fileStream = GetFileInfo().OpenRead())
		{
			fileStream.Position = dataOffset;
			PacketBlock packetBlock;
			Section section = sections[0];
			// The first packet gets index 1.
			return ReadPacketFrame(fileStream, 1, ref section, out packetBlock).GetPacket();
		}
	}

	protected override long GetNextOffset(FileStream fileStream, long offset)
	{
		// Frames are found by reading blocks in sequence; this offset-stepping path always throws.
		throw new NotSupportedException();
	}

	internal partial class RecordBlock : IEquatable<RecordBlock>
	{
		/// <summary>
		/// Block type, block total length, the body between the length field and the trailing
		/// length, the offset of the type field, and the byte order used to read them.
		/// </summary>
		protected uint blockType;
		protected uint blockLength;
		protected byte[] blockData;
		protected long blockOffset;
		protected bool isBigEndian;

		internal RecordBlock() { }

		/// <summary>
		/// Expects the stream just past the type field. Example: a block at offset 100 with length
		/// 32 gives blockOffset 100 and a 20-byte body, and leaves the stream at 132.
		/// </summary>
		internal RecordBlock(FileStream fs, uint blockType, bool isBigEndian)
		{
			this.isBigEndian = isBigEndian;
			this.blockOffset = fs.Position - 4;
			this.blockType = blockType;
			byte[] buf = CaptureFile2.ReadBytes(fs, 4);
			this.blockLength = ByteConverter.ToUInt32(buf, 0, 4, isBigEndian);
			// 12 is the smallest block: type plus leading and trailing length. The upper limits
			// keep the int cast and the body read within the file.
			if (blockLength < 12u || blockLength > int.MaxValue || blockLength > fs.Length - blockOffset)
			{
				throw new InvalidDataException("Invalid block length: " + blockLength);
			}
			this.blockData = CaptureFile2.ReadBytes(fs, (int)blockLength - 12);
			// trailing Block Total Length
			buf = CaptureFile2.ReadBytes(fs, 4);
		}

		/// <summary>
		/// Equal offset, length and type identify the same block within one file.
		/// </summary>
		public bool Equals(RecordBlock other)
		{
			return ((this.blockOffset == other.blockOffset) && (this.blockLength == other.blockLength) && (this.blockType == other.blockType));
		}

		internal byte[] GetBlockData()
		{
			return blockData;
		}

		internal long GetBlockOffset()
		{
			return blockOffset;
		}

		internal bool IsBigEndian()
		{
			return isBigEndian;
		}

		/// <summary>
		/// Only these types are compared by name; packet types 2 and 3 are handled as plain
		/// numbers.
		/// </summary>
		internal enum PcapNgBlockType : uint
		{
			InterfaceDescription = 1,
			EnhancedPacket = 6,
			SectionHeader = 0x0A0D0D0A
		}
	}

	internal sealed partial class PacketBlock : RecordBlock
	{
		/// <summary>
		/// Fields from the packet block body; the timestamp is derived from the two halves, or set
		/// to the Unix epoch for a simple packet block.
		/// </summary>
		private uint interfaceId;
		private uint timestampHigh;
		private uint timestampLow;
		private uint capturedLength;
		private uint originalLength;
		private byte[] optionBytes;
		private byte[] packetData;
		private DateTime timestamp;

		internal PacketBlock(FileStream fs, uint blockType, bool isBigEndian) : base(fs, blockType, isBigEndian)
		{
			// 20 bytes of fixed fields precede the packet data: interface id, two timestamp
			// halves, captured and original length. A simple packet block (type 3) has only the
			// original length: its interface is the first one and it carries no timestamp.
			int fixedLength = blockType == 3u ? 4 : 20;
			// The body must hold the fixed fields before any packet data is taken from it.
			if (GetBlockData().Length < fixedLength)
			{
				throw new InvalidDataException("Packet block is too short: " + blockLength);
			}
			if (blockType == 3u)
			{
				this.originalLength = ByteConverter.ToUInt32(GetBlockData(), 0, 4, isBigEndian);
				// A simple packet block has no captured length field, so it is derived. Example:
				// original length 1500 with a 64-byte body gives min(1500, 60) = 60 captured
				// bytes.
				this.capturedLength = Math.Min(originalLength, (uint)(GetBlockData().Length - 4));
				this.timestamp = BinaryHelpers.UnixEpoch;
			}
			else
			{
				// The obsolete packet block (type 2) has a 16-bit interface id and a drop count.
				this.interfaceId = blockType == 2u ? ByteConverter.ToUInt16(GetBlockData(), 0, isBigEndian) : ByteConverter.ToUInt32(GetBlockData(), 0, 4, isBigEndian);
				this.timestampHigh = ByteConverter.ToUInt32(GetBlockData(), 4, 4, isBigEndian);
				this.timestampLow = ByteConverter.ToUInt32(GetBlockData(), 8, 4, isBigEndian);
				this.capturedLength = ByteConverter.ToUInt32(GetBlockData(), 12, 4, isBigEndian);
				this.originalLength = ByteConverter.ToUInt32(GetBlockData(), 16, 4, isBigEndian);
				this.timestamp = ComputeTimestamp(timestampHigh, timestampLow);
			}
			// Padding and options after the captured bytes stay in the block data; only
			// capturedLength bytes are copied out. Example: a 100-byte body with captured length
			// 70 passes, since 70 <= 80.
			if (capturedLength > (uint)(GetBlockData().Length - fixedLength))
			{
				throw new InvalidDataException("Captured length exceeds block length: " + capturedLength);
			}
			this.packetData = new byte[capturedLength];
			Array.Copy(GetBlockData(), fixedLength, packetData, 0, packetData.Length);
		}

		internal uint GetInterfaceId()
		{
			return interfaceId;
		}

		internal uint GetCapturedLength()
		{
			return capturedLength;
		}

		internal uint GetOriginalLength()
		{
			return originalLength;
		}

		internal byte[] GetPacketData()
		{
			return packetData;
		}

		internal DateTime GetTimestamp()
		{
			return timestamp;
		}

		/// <summary>
		/// The two halves form the microseconds since 1970 (the default time resolution).
		/// </summary>
		private static DateTime ComputeTimestamp(uint high, uint low)
		{
			// A tick is 100 ns, hence the factor 10. Example: high 0 and low 1000000 give ten
			// million ticks, one second after the epoch.
			long microseconds = (long)(((ulong)high << 32) | low);
			return BinaryHelpers.UnixEpoch.AddTicks(microseconds * 10L);
		}

		private static readonly byte[] EndMarkerLittleEndian = new byte[] { 6, 0, 0, 0 };
		private static readonly byte[] EndMarkerBigEndian = new byte[] { 0, 0, 0, 6 };
	}

	internal sealed partial class Section : IEquatable<Section>, IComparable<Section>
	{
		/// <summary>
		/// Interfaces in the order read; an entry's index is its interface id.
		/// </summary>
		private List<InterfaceEntry> interfaces;
		private bool isInitialized;
		/// <summary>
		/// Offset of the section header block, which together with the capture identifies the
		/// section.
		/// </summary>
		private long offset;
		private CaptureFile2 capture;
		private bool bigEndian;

		internal Section()
		{
			interfaces = new List<InterfaceEntry>();
		}

		internal bool IsBigEndian()
		{
			return bigEndian;
		}

		internal void SetBigEndian(bool bigEndian)
		{
			this.bigEndian = bigEndian;
		}

		/// <summary>
		/// The section's interfaces; a packet block's interface id indexes this list.
		/// </summary>
		internal List<InterfaceEntry> GetInterfaces()
		{
			return interfaces;
		}

		internal long GetOffset()
		{
			return offset;
		}

		internal void SetOffset(long offset)
		{
			this.offset = offset;
		}

		internal CaptureFile2 GetCapture()
		{
			return capture;
		}

		internal void SetCapture(CaptureFile2 capture)
		{
			this.capture = capture;
		}

		/// <summary>
		/// Sections are the same when they belong to the same capture and start at the same offset.
		/// </summary>
		public bool Equals(Section other)
		{
			return GetCapture().Equals(other.GetCapture()) && (GetOffset() == other.GetOffset());
		}

		/// <summary>
		/// Orders by capture file path first, then by offset within one file.
		/// </summary>
		public int CompareTo(Section other)
		{
			if (!GetCapture().Equals(other.GetCapture()))
			{
				return GetCapture().GetFileInfo().FullName.CompareTo(other.GetCapture().GetFileInfo().FullName);
			}
			return GetOffset().CompareTo(other.GetOffset());
		}
	}

	internal sealed partial class InterfaceBlock : RecordBlock, IEquatable<InterfaceBlock>
	{
		/// <summary>
		/// Link type comes from the first two body bytes and snap length from bytes 4 to 7; the two
		/// bytes between are skipped.
		/// </summary>
		private ushort linkType;
		private uint snapLength;

		internal InterfaceBlock(FileStream fs, uint blockType, bool isBigEndian) : base(fs, blockType, isBigEndian)
		{
			// 8 bytes cover the link type, the skipped bytes and the snap length.
			if (GetBlockData().Length < 8)
			{
				throw new InvalidDataException("Interface description block is too short: " + blockLength);
			}
			linkType = ByteConverter.ToUInt16(GetBlockData(), 0, isBigEndian);
			snapLength = ByteConverter.ToUInt32(GetBlockData(), 4, 4, isBigEndian);
		}

		/// <summary>
		/// The blocks must also match as RecordBlocks, so the same content at another offset counts
		/// as different.
		/// </summary>
		public bool Equals(InterfaceBlock other)
		{
			return base.Equals(other) && (this.linkType == other.linkType) && (this.snapLength == other.snapLength);
		}

		internal ushort GetLinkType()
		{
			return linkType;
		}
	}

	internal sealed class SectionHeaderBlock : RecordBlock
	{
		/// <summary>
		/// Magic from the first body bytes, then the version numbers and section length, read in
		/// the byte order the magic reveals.
		/// </summary>
		private uint byteOrderMagic;
		private ushort majorVersion;
		private ushort minorVersion;
		private long sectionLength;

		/// <summary>
		/// The byte order is unknown until the magic is read, so the length is decoded both ways
		/// and chosen afterwards. The stream is left after the trailing length.
		/// </summary>
		internal SectionHeaderBlock(FileStream fs, uint blockType)
		{
			this.blockType = blockType;
			byte[] buf = CaptureFile2.ReadBytes(fs, 4);
			uint lengthLittleEndian = ByteConverter.ToUInt32(buf, 0, 4, false);
			uint lengthBigEndian = ByteConverter.ToUInt32(buf, 0, 4, true);
			buf = CaptureFile2.ReadBytes(fs, 4);
			byteOrderMagic = ByteConverter.ToUInt32(buf, 0, 4, false);
			// The magic is read little-endian first; a match means a little-endian section,
			// otherwise it is tried big-endian, and a miss both ways fails the read.
			if (byteOrderMagic == 439041101u)
			{
				isBigEndian = false;
				blockLength = lengthLittleEndian;
			}
			else if (ByteConverter.ToUInt32(buf, 0, 4, true) == 439041101u)
			{
				isBigEndian = true;
				blockLength = lengthBigEndian;
			}
			else
			{
				throw new Exception("Unknown byte order magic: " + byteOrderMagic);
			}
			// Twelve bytes are consumed so far: type, length and magic.
			long blockStart = fs.Position - 12L;
			// 28 is the smallest header: 12 bytes of type and both lengths, plus magic, two
			// versions and the 8-byte section length.
			if (blockLength < 28u || blockLength > int.MaxValue || blockLength > fs.Length - blockStart)
			{
				throw new InvalidDataException("Invalid section header block length: " + blockLength);
			}
			blockData = new byte[blockLength - 12u];
			// The magic already read goes at the start of the body and the rest follows it,
			// keeping the same body layout as the other block types.
			Array.Copy(buf, blockData, 4);
			CaptureFile2.ReadFully(fs, blockData, 4, blockData.Length - 4);
			// trailing Block Total Length
			buf = CaptureFile2.ReadBytes(fs, 4);
			// Body offsets: magic at 0, major version at 4, minor at 6, section length at 8.
			majorVersion = ByteConverter.ToUInt16(GetBlockData(), 4, isBigEndian);
			minorVersion = ByteConverter.ToUInt16(GetBlockData(), 6, isBigEndian);
			sectionLength = (long)ByteConverter.ToUInt64(GetBlockData(), 8, isBigEndian);
		}
	}

	internal sealed partial class InterfaceEntry : IEquatable<InterfaceEntry>, IComparable<InterfaceEntry>, IFrameSource
	{
		/// <summary>
		/// The owning section, the source block, the link type and an option list that starts
		/// empty.
		/// </summary>
		private Section section;
		private InterfaceBlock interfaceBlock;
		private PcapFrame.DataLinkTypeEnum dataLinkType;
		private IList<String> options;

		internal InterfaceEntry(Section section, InterfaceBlock interfaceBlock)
		{
			this.section = section;
			this.interfaceBlock = interfaceBlock;
			SetOptions(new List<string>());
			// The link type number is cast straight into the data link enumeration.
			SetDataLinkType((PcapFrame.DataLinkTypeEnum)interfaceBlock.GetLinkType());
		}

		internal void SetOptions(IList<string> options)
		{
			this.options = options;
		}

		internal void SetDataLinkType(PcapFrame.DataLinkTypeEnum dataLinkType)
		{
			this.dataLinkType = dataLinkType;
		}

		public PcapFrame.DataLinkTypeEnum DataLinkType
		{
			get { return dataLinkType; }
		}

		/// <summary>
		/// Interface blocks are read without their options, so times are in microseconds.
		/// </summary>
		public bool UsesNanoseconds
		{
			get { return false; }
		}

		/// <summary>
		/// Reached through the section, so the section's capture must be set before frames use it.
		/// </summary>
		public CaptureFile2 GetCaptureFile()
		{
			return section.GetCapture();
		}

		/// <summary>
		/// Entries match when both their sections and their interface blocks are equal.
		/// </summary>
		public bool Equals(InterfaceEntry other)
		{
			return this.section.Equals(other.section) &&
				this.interfaceBlock.Equals(other.interfaceBlock);
		}

		/// <summary>
		/// Orders by section, then by interface block offset, which follows the order interfaces
		/// appear in the file.
		/// </summary>
		public int CompareTo(InterfaceEntry other)
		{
			if (!this.section.Equals(other.section))
			{
				return this.section.CompareTo(other.section);
			}
			return this.interfaceBlock.GetBlockOffset().CompareTo(other.interfaceBlock.GetBlockOffset());
		}
	}
}
