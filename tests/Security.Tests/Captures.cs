/*
 * Builds synthetic IPv4 traffic with PacketDotNet and writes it as classic pcap, pcapng or gzip'd
 * pcap files in one temporary folder per run, so tests can open real capture files in the main
 * window. Frame builds one packet, TcpSession and UdpExchange chain frames into conversations, and
 * both writers stamp frame i with Start plus the offset plus 10 ms times i. Wait keeps the
 * window's message loop running while a task runs, and the assembly attribute makes the tests run
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PacketDotNet;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds frames with PacketDotNet and writes them to pcap, pcapng and gzip'd captures.
/// </summary>
internal static class Captures
{
	/// <summary>
	/// Every capture time derives from this fixed instant, so flow first-seen and last-seen values
	/// are the same on every run.
	/// </summary>
	public static readonly DateTime Start = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
	/// <summary>
	/// Created once, when the class is first used; the GUID gives each test run its own folder, so
	/// files from runs that share a temporary directory cannot collide.
	/// </summary>
	public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"))).FullName;

	public static string PathOf(string name)
	{
		return Path.Combine(Folder, name);
	}

	/// <summary>
	/// An IPv4 frame with a TCP (flags given) or UDP (flags null) packet, Ethernet or raw IP.
	/// </summary>
	public static byte[] Frame(string source, int sourcePort, string destination, int destinationPort, byte? tcpFlags, byte[] payload, bool ethernet = true)
	{
		TransportPacket transport;
		// A null flag byte selects UDP; any value, even zero, selects TCP with that flag byte.
		if (tcpFlags.HasValue)
		{
			transport = new TcpPacket((ushort)sourcePort, (ushort)destinationPort) { Flags = tcpFlags.Value, WindowSize = 64240, SequenceNumber = 1 };
		}
		else
		{
			transport = new UdpPacket((ushort)sourcePort, (ushort)destinationPort);
		}
		transport.PayloadData = payload;
		var ip = new IPv4Packet(IPAddress.Parse(source), IPAddress.Parse(destination)) { PayloadPacket = transport, TimeToLive = source.EndsWith(".1") ? 64 : 128 };
		// Recomputes the derived header fields of the IP packet and then of the transport packet,
		// now that the payload is in place.
		ip.UpdateCalculatedValues();
		transport.UpdateCalculatedValues();
		if (!ethernet)
		{
			// Raw IP frames are meant for captures written with link type 101.
			return ip.Bytes;
		}
		// Fixed source and destination MAC addresses; the transcript test expects the source as
		// "020000000001".
		var frame = new EthernetPacket(PhysicalAddress.Parse("02-00-00-00-00-01"), PhysicalAddress.Parse("02-00-00-00-00-02"), EthernetType.IPv4) { PayloadPacket = ip };
		return frame.Bytes;
	}

	/// <summary>
	/// A TCP session: handshake, then the payloads, client and server taking turns, then FIN.
	/// </summary>
	public static List<byte[]> TcpSession(string client, int clientPort, string server, int serverPort, params byte[][] payloads)
	{
		// The handshake uses TCP flag bytes 0x02 (SYN), 0x12 (SYN+ACK) and 0x10 (ACK), with empty
		// payloads.
		var frames = new List<byte[]>
		{
			Frame(client, clientPort, server, serverPort, 0x02, new byte[0]),
			Frame(server, serverPort, client, clientPort, 0x12, new byte[0]),
			Frame(client, clientPort, server, serverPort, 0x10, new byte[0])
		};
		for (int i = 0; i < payloads.Length; i++)
		{
			// 0x18 is PSH+ACK; even indices go client to server and odd ones come back, so two
			// payloads give a request and a response, and the session has 3 + n + 1 frames (6 for
			// two payloads).
			frames.Add(i % 2 == 0 ? Frame(client, clientPort, server, serverPort, 0x18, payloads[i]) : Frame(server, serverPort, client, clientPort, 0x18, payloads[i]));
		}
		// One FIN+ACK from the client closes the session; no frame answers it.
		frames.Add(Frame(client, clientPort, server, serverPort, 0x11, new byte[0]));
		return frames;
	}

	public static List<byte[]> UdpExchange(string client, int clientPort, string server, int serverPort, byte[] query, byte[] answer)
	{
		return new List<byte[]> { Frame(client, clientPort, server, serverPort, null, query), Frame(server, serverPort, client, clientPort, null, answer) };
	}

	public static byte[] Text(string text)
	{
		return Encoding.ASCII.GetBytes(text);
	}

	public static byte[] DnsQuery(bool answer)
	{
		// DNS header: ID 0x1234, flags 0x0100 for a query or 0x8180 for an answer, and one
		// question.
		var header = new byte[] { 0x12, 0x34, (byte)(answer ? 0x81 : 0x01), (byte)(answer ? 0x80 : 0x00), 0, 1, 0, (byte)(answer ? 1 : 0), 0, 0, 0, 0 };
		// Question for "example.com" as length-prefixed labels, a zero terminator, then type 1 and
		// class 1; the result is always 29 bytes.
		return header.Concat(new byte[] { 7 }).Concat(Text("example")).Concat(new byte[] { 3 }).Concat(Text("com")).Concat(new byte[] { 0, 0, 1, 0, 1 }).ToArray();
	}

	/// <summary>
	/// Writes a little-endian pcap file, one frame every 10 ms from Start plus the offset.
	/// </summary>
	public static string WritePcap(string name, IList<byte[]> frames, uint linkType = 1, double offsetSeconds = 0)
	{
		using (var writer = new BinaryWriter(File.Create(PathOf(name))))
		{
			// A 24-byte global header: microsecond magic, version 2.4, then 0L writes the
			// time-zone and accuracy fields as eight zero bytes, then the snap length and the link
			// type (1 Ethernet, 101 raw IP).
			writer.Write(0xa1b2c3d4u);
			writer.Write((ushort)2);
			writer.Write((ushort)4);
			writer.Write(0L);
			writer.Write(65535u);
			writer.Write(linkType);
			for (int i = 0; i < frames.Count; i++)
			{
				// Ticks since the Unix epoch, measured from the Unix epoch to Start plus the
				// offset plus 10 ms per earlier frame.
				long ticks = Start.AddSeconds(offsetSeconds).AddMilliseconds(10 * i).Subtract(new DateTime(1970, 1, 1)).Ticks;
				writer.Write((uint)(ticks / TimeSpan.TicksPerSecond));
				// A tick is 100 ns, so the remainder divided by 10 gives microseconds; frame 1 at
				// offset 0 gives 10000.
				writer.Write((uint)(ticks % TimeSpan.TicksPerSecond / 10));
				// Captured and original lengths are equal and sit at bytes 8 to 15 of each 16-byte
				// record header, which the corrupt-record test overwrites.
				writer.Write(frames[i].Length);
				writer.Write(frames[i].Length);
				writer.Write(frames[i]);
			}
		}
		return PathOf(name);
	}

	/// <summary>
	/// Writes a little-endian pcapng file with one Ethernet interface, its packets in enhanced
	/// (6), obsolete (2) or simple (3) packet blocks.
	/// </summary>
	public static string WritePcapNg(string name, IList<byte[]> frames, double offsetSeconds = 0, uint blockType = 6)
	{
		using (var writer = new BinaryWriter(File.Create(PathOf(name))))
		{
			// Section header block: type, total length 28, byte-order magic, and 1 for major
			// version 1 and minor 0; with the section length and trailing length below it comes to
			// 28 bytes.
			writer.Write(new uint[] { 0x0A0D0D0A, 28, 0x1A2B3C4D, 1 }.SelectMany(BitConverter.GetBytes).ToArray());
			// -1 leaves the section length unspecified.
			writer.Write(-1L);
			writer.Write(28);
			// Interface description block of 20 bytes: type 1, length, link type 1 with a zero
			// reserved half, snap length 65535, trailing length.
			writer.Write(new uint[] { 1, 20, 1, 65535, 20 }.SelectMany(BitConverter.GetBytes).ToArray());
			for (int i = 0; i < frames.Count; i++)
			{
				// Microseconds since the epoch, split below into high and low 32-bit halves.
				long micro = Start.AddSeconds(offsetSeconds).AddMilliseconds(10 * i).Subtract(new DateTime(1970, 1, 1)).Ticks / 10;
				// Rounds the frame length up to a multiple of 4, e.g. 54 becomes 56.
				int padded = (frames[i].Length + 3) & ~3;
				// A simple block has type, total length and original length, 12 bytes plus data
				// plus a 4-byte trailer; enhanced and obsolete blocks have seven 4-byte fields, so
				// 32 plus data, with interface 0.
				uint[] fields = blockType == 3 ? new uint[] { 3, (uint)(16 + padded), (uint)frames[i].Length }
					: new uint[] { blockType, (uint)(32 + padded), 0, (uint)(micro >> 32), (uint)micro, (uint)frames[i].Length, (uint)frames[i].Length };
				writer.Write(fields.SelectMany(BitConverter.GetBytes).ToArray());
				writer.Write(frames[i]);
				writer.Write(new byte[padded - frames[i].Length]);
				// Every block ends with its total length again.
				writer.Write(fields[1]);
			}
		}
		return PathOf(name);
	}

	public static string Gzip(string path)
	{
		// Writes path + ".gz" beside the original, which is left in place.
		using (var output = new GZipStream(File.Create(path + ".gz"), CompressionMode.Compress))
		using (var input = File.OpenRead(path))
		{
			input.CopyTo(output);
		}
		return path + ".gz";
	}

	/// <summary>
	/// Runs the window's messages until the task has ended.
	/// </summary>
	public static void Wait(System.Threading.Tasks.Task task)
	{
		// After two minutes the loop stops pumping; the following Wait then blocks and rethrows
		// any failure of the task.
		DateTime limit = DateTime.Now.AddMinutes(2);
		while (!task.IsCompleted && DateTime.Now < limit)
		{
			// Processes pending window messages, then sleeps 10 ms before checking again.
			Application.DoEvents();
			Thread.Sleep(10);
		}
		task.Wait();
	}
}
