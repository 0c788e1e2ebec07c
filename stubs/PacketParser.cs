// Replacement for the packet-parsing library. Parsing is handed on to the PacketDotNet package
// (Ethernet, raw IP, Linux cooked capture; IPv4 and IPv6; TCP and UDP); this file only exposes what
// the project's code reads, plus a bounded least-recently-used list.
using System;
using System.Collections.Generic;
using PacketDotNet;

namespace PacketParser
{
	/// <summary>
	/// One frame of a capture and its parsed packets.
	/// </summary>
	public class Frame
	{
		public Frame(byte[] data, DateTime timestamp, LinkLayers packetType, int frameNumber, bool quiet, bool parse)
		{
			Data = data;
			Timestamp = timestamp;
			FrameNumber = frameNumber;
			if (parse)
			{
				try
				{
					PacketDotNet.Packet root = PacketDotNet.Packet.ParsePacket(packetType, data);
					Ethernet = root as EthernetPacket;
					Ip = root.Extract<IPPacket>();
					Transport = Ip == null ? null : Ip.Extract<TransportPacket>();
				}
				catch (Exception)
				{
					// Bytes that do not parse leave the frame without IP and transport packets.
					Ip = null;
					Transport = null;
				}
			}
		}

		public byte[] Data { get; private set; }

		public DateTime Timestamp { get; private set; }

		public int FrameNumber { get; private set; }

		/// <summary>
		/// The Ethernet header, or null on other links.
		/// </summary>
		public EthernetPacket Ethernet { get; private set; }

		/// <summary>
		/// The IP packet, or null when there is none.
		/// </summary>
		public IPPacket Ip { get; private set; }

		/// <summary>
		/// The TCP or UDP packet inside the IP packet, or null when there is none.
		/// </summary>
		public TransportPacket Transport { get; private set; }
	}

	public interface IPopularityList<TKey, TValue>
	{
		event PopularityList<TKey, TValue>.PopularityLostEventHandler PopularityLost;

		TValue this[TKey key] { get; set; }

		int Count { get; }

		void Add(TKey key, TValue value);

		bool ContainsKey(TKey key);

		void Remove(TKey key);

		IEnumerable<TValue> GetValueEnumerator();
	}

	/// <summary>
	/// A dictionary of at most capacity entries. Reading or writing an entry makes it the most
	/// recently used one; adding beyond capacity pushes out the least recently used entry and raises
	/// PopularityLost for it.
	/// </summary>
	public class PopularityList<TKey, TValue> : IPopularityList<TKey, TValue>
	{
		public delegate void PopularityLostEventHandler(TKey key, TValue value);

		public event PopularityLostEventHandler PopularityLost;

		private readonly int capacity;
		private readonly LinkedList<KeyValuePair<TKey, TValue>> order = new LinkedList<KeyValuePair<TKey, TValue>>();
		private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> nodes = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();

		public PopularityList(int capacity)
		{
			this.capacity = capacity;
		}

		public TValue this[TKey key]
		{
			get
			{
				LinkedListNode<KeyValuePair<TKey, TValue>> node = nodes[key];
				order.Remove(node);
				order.AddLast(node);
				return node.Value.Value;
			}
			set
			{
				Remove(key);
				Add(key, value);
			}
		}

		public int Count
		{
			get { return nodes.Count; }
		}

		public void Add(TKey key, TValue value)
		{
			nodes.Add(key, order.AddLast(new KeyValuePair<TKey, TValue>(key, value)));
			while (nodes.Count > capacity)
			{
				KeyValuePair<TKey, TValue> oldest = order.First.Value;
				Remove(oldest.Key);
				if (PopularityLost != null)
				{
					PopularityLost(oldest.Key, oldest.Value);
				}
			}
		}

		public bool ContainsKey(TKey key)
		{
			return nodes.ContainsKey(key);
		}

		public void Remove(TKey key)
		{
			LinkedListNode<KeyValuePair<TKey, TValue>> node;
			if (nodes.TryGetValue(key, out node))
			{
				order.Remove(node);
				nodes.Remove(key);
			}
		}

		/// <summary>
		/// The values, least recently used first.
		/// </summary>
		public IEnumerable<TValue> GetValueEnumerator()
		{
			foreach (KeyValuePair<TKey, TValue> entry in order)
			{
				yield return entry.Value;
			}
		}
	}
}

namespace PacketParser.Packets
{
	public static class PacketFactory
	{
		/// <summary>
		/// The parser's link layer for a capture's link type; both use the pcap numbers.
		/// </summary>
		public static LinkLayers GetPacketType(PcapFileHandler.PcapFrame.DataLinkTypeEnum dataLinkType)
		{
			return (LinkLayers)(ushort)dataLinkType;
		}
	}

	/// <summary>
	/// The TCP header fields that the project reads.
	/// </summary>
	public class TcpPacket
	{
		private readonly PacketDotNet.TcpPacket packet;

		public TcpPacket(PacketDotNet.TcpPacket packet)
		{
			this.packet = packet;
		}

		/// <summary>
		/// The low eight flag bits: FIN, SYN, RST, PSH, ACK, URG, ECE, CWR.
		/// </summary>
		public byte FlagsRaw
		{
			get { return (byte)packet.Flags; }
		}

		public Flags FlagBits
		{
			get { return new Flags(FlagsRaw); }
		}

		public ushort WindowSize
		{
			get { return packet.WindowSize; }
		}

		public ushort SourcePort
		{
			get { return packet.SourcePort; }
		}

		public class Flags
		{
			private readonly byte bits;

			public Flags(byte bits)
			{
				this.bits = bits;
			}

			public bool Fin
			{
				get { return (bits & 0x01) != 0; }
			}

			public bool Synchronize
			{
				get { return (bits & 0x02) != 0; }
			}

			public bool Reset
			{
				get { return (bits & 0x04) != 0; }
			}

			public bool Acknowledgement
			{
				get { return (bits & 0x10) != 0; }
			}
		}
	}
}

namespace PacketParser.Utils
{
	public static class ByteConverter
	{
		public static uint ToUInt32(byte[] data, int offset, int count, bool bigEndian)
		{
			uint value = 0;
			for (int i = 0; i < count; i++)
			{
				int index = bigEndian ? offset + i : offset + count - 1 - i;
				value = (value << 8) | data[index];
			}
			return value;
		}

		public static ushort ToUInt16(byte[] data, int offset, bool bigEndian)
		{
			return (ushort)ToUInt32(data, offset, 2, bigEndian);
		}

		public static ulong ToUInt64(byte[] data, int offset, bool bigEndian)
		{
			ulong first = ToUInt32(data, offset, 4, bigEndian);
			ulong second = ToUInt32(data, offset + 4, 4, bigEndian);
			return bigEndian ? (first << 32) | second : (second << 32) | first;
		}
	}
}
