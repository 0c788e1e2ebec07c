// Replacement for the capture-file handling library: the link-type numbers, the writer interface
// and a writer of classic pcap files (global header, then each record header and frame bytes).
using System;
using System.IO;

namespace PcapFileHandler
{
	public class PcapFrame
	{
		/// <summary>
		/// Link-layer header types, numbered as in pcap files.
		/// </summary>
		public enum DataLinkTypeEnum : uint
		{
			Null = 0,
			Ethernet = 1,
			RawIPOld = 12,
			RawIP = 101,
			Loop = 108,
			LinuxCooked = 113,
			IPv4 = 228,
			IPv6 = 229
		}

		public static DataLinkTypeEnum GetDataLinkType(uint linkType)
		{
			return (DataLinkTypeEnum)linkType;
		}
	}

	public interface IFrameWriter : IDisposable
	{
		bool OutputIsPcapNg { get; }

		/// <summary>
		/// Writes a record: its header as built by the caller, then the frame bytes.
		/// </summary>
		void WriteFrame(byte[] recordHeader, byte[] frameBytes, bool littleEndian);
	}

	public sealed class PcapFileWriter : IFrameWriter
	{
		private readonly FileStream stream;

		public PcapFileWriter(string path, PcapFrame.DataLinkTypeEnum linkType, FileMode mode, int bufferSize, bool useNanoseconds)
		{
			stream = new FileStream(path, mode, FileAccess.Write, FileShare.Read, bufferSize);
			// Little-endian global header: magic, version 2.4, time zone 0, accuracy 0, snap length,
			// link type. The magic tells readers whether record times hold micro- or nanoseconds.
			var header = new MemoryStream();
			var writer = new BinaryWriter(header);
			writer.Write(useNanoseconds ? 0xa1b23c4du : 0xa1b2c3d4u);
			writer.Write((ushort)2);
			writer.Write((ushort)4);
			writer.Write(0);
			writer.Write(0u);
			writer.Write(65535u);
			writer.Write((uint)linkType);
			stream.Write(header.ToArray(), 0, (int)header.Length);
		}

		public bool OutputIsPcapNg
		{
			get { return false; }
		}

		public void WriteFrame(byte[] recordHeader, byte[] frameBytes, bool littleEndian)
		{
			stream.Write(recordHeader, 0, recordHeader.Length);
			stream.Write(frameBytes, 0, frameBytes.Length);
		}

		public void Dispose()
		{
			stream.Dispose();
		}
	}
}
