/*
 * ConnectionFlow gathers the packets of one Connection. ProcessPacket checks the key, keeps the
 * first packet's source endpoint and MAC addresses, ORs in the TCP flags, and records the packet
 * in a per-capture-file FlowFileStats. It also adds the payload length, moves a small state
 * machine that raises FlowStateChangedHandler, and passes the packet to the current ProtocolBase
 * handler. The handler starts as a ProtocolDescriptor and may be replaced by a ProtocolScorer.
 * MergeFrom folds in only another flow's per-file stats and byte count.
 */
using PacketParser;
using PacketParser.Packets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

public sealed partial class ConnectionFlow
	{
		/// <summary>
		/// previousState is the state before the change.
		/// </summary>
		public delegate void FlowStateChangedHandler(ConnectionFlow flow, ConnectionFlow.FlowState previousState);

		public sealed partial class FlowFileStats
		{
			private CaptureFile2 captureFile;
			private Packet firstPacket;
			private Packet lastPacket;
			/// <summary>
			/// A HashSet, so a source shared by many packets is kept once.
			/// </summary>
			private HashSet<IFrameSource> frameSources;
			private int packetCount;
			public FlowFileStats(CaptureFile2 file)
			{
				this.SetCaptureFile(file);
				this.SetFrameSources(new HashSet<IFrameSource>());
			}
			public void SetCaptureFile(CaptureFile2 file)
			{
				this.captureFile = file;
			}
			public void SetFrameSources(HashSet<IFrameSource> sources)
			{
				this.frameSources = sources;
			}
			public HashSet<IFrameSource> GetFrameSources()
			{
				return this.frameSources;
			}
			/// <summary>
			/// The flow's first packet in this file, by file position.
			/// </summary>
			public Packet GetFirstPacket()
			{
				return this.firstPacket;
			}
			public Packet GetLastPacket()
			{
				return this.lastPacket;
			}
			/// <summary>
			/// The number of the flow's packets in this file.
			/// </summary>
			public int GetPacketCount()
			{
				return this.packetCount;
			}
			/// <summary>
			/// Packets come in file order, so the first one added stays first and the latest is last.
			/// </summary>
			public void AddPacket(Packet packet)
			{
				if (this.firstPacket == null)
				{
					this.firstPacket = packet;
				}
				this.lastPacket = packet;
				this.frameSources.Add(packet.GetSource());
				this.packetCount++;
			}
			public void Merge(FlowFileStats other)
			{
				// Both stats must hold at least one packet, since their first and last packets are
				// dereferenced. The result keeps the earlier first packet and the later last
				// packet by byte offset.
				if (other.firstPacket.ByteOffset() < this.firstPacket.ByteOffset())
				{
					this.firstPacket = other.firstPacket;
				}
				if (other.lastPacket.ByteOffset() > this.lastPacket.ByteOffset())
				{
					this.lastPacket = other.lastPacket;
				}
				this.frameSources.UnionWith(other.frameSources);
				this.packetCount += other.packetCount;
			}
		}
		/// <summary>
		/// NONE is 3, while an unset byte-backed field would read as ESTABLISHED (0); this is why
		/// the constructor assigns NONE explicitly.
		/// </summary>
		public enum FlowState : byte
		{
			ESTABLISHED,
			SYNCHRONIZING,
			CLOSING,
			NONE
		}
		private ConnectionFlow.FlowStateChangedHandler stateChanged;
		private Connection connection;
		/// <summary>
		/// Keyed by capture file and kept in CaptureFile2's IComparable order, so GetSegments lists
		/// files in that order.
		/// </summary>
		private SortedList<CaptureFile2, ConnectionFlow.FlowFileStats> segments;
		private IPEndPoint sourceEndpoint;
		private PhysicalAddress sourceMac;
		private PhysicalAddress destinationMac;
		private ConnectionFlow.FlowState flowState;
		private ProtocolBase handler;
		/// <summary>
		/// Sum of payload lengths, unlike GetPacketCount, which sums the per-file packet counts.
		/// </summary>
		private long byteCount;
		private bool calculateAttributes;
		private IDictionary<string, int> meterWeights;
		/// <summary>
		/// Bitwise OR of every TCP packet's flag byte, so GetFlags reports each flag seen at least
		/// once in the flow.
		/// </summary>
		private byte flagsRaw;
		public ConnectionFlow(Connection flowKey, ICollection<ProtocolIdentification.ProtocolModel> protocolModels, List<ProtocolIdentification.AttributeMeters.IAttributeMeter> attributeMeters, bool calculateAttributes, IDictionary<string, int> meterWeights)
		{
			this.calculateAttributes = calculateAttributes;
			this.segments = new SortedList<CaptureFile2, ConnectionFlow.FlowFileStats>();
			this.connection = flowKey;
			this.sourceEndpoint = null;
			this.flowState = ConnectionFlow.FlowState.NONE;
			this.byteCount = 0L;
			this.handler = ProtocolDescriptor.GetInstance(attributeMeters, protocolModels);
			this.meterWeights = meterWeights;
		}
		/// <summary>
		/// Lock-free add: the handler is combined with a snapshot, and CompareExchange installs the
		/// result only if the field still holds that snapshot. Otherwise it retries with the value
		/// CompareExchange returned.
		/// </summary>
		public void AddStateChanged(ConnectionFlow.FlowStateChangedHandler value)
		{
			ConnectionFlow.FlowStateChangedHandler current = this.stateChanged;
			while (true)
			{
				ConnectionFlow.FlowStateChangedHandler previous = current;
				ConnectionFlow.FlowStateChangedHandler combined = (ConnectionFlow.FlowStateChangedHandler)Delegate.Combine(previous, value);
				current = Interlocked.CompareExchange<ConnectionFlow.FlowStateChangedHandler>(ref this.stateChanged, combined, previous);
				if (current == previous)
				{
					break;
				}
			}
		}
		/// <summary>
		/// Same retry loop as AddStateChanged; Delegate.Remove leaves null once the last handler is
		/// gone.
		/// </summary>
		public void RemoveStateChanged(ConnectionFlow.FlowStateChangedHandler value)
		{
			ConnectionFlow.FlowStateChangedHandler current = this.stateChanged;
			while (true)
			{
				ConnectionFlow.FlowStateChangedHandler previous = current;
				ConnectionFlow.FlowStateChangedHandler remaining = (ConnectionFlow.FlowStateChangedHandler)Delegate.Remove(previous, value);
				current = Interlocked.CompareExchange<ConnectionFlow.FlowStateChangedHandler>(ref this.stateChanged, remaining, previous);
				if (current == previous)
				{
					break;
				}
			}
		}
		public Connection GetEndpoints()
		{
			return this.connection;
		}
		public ConnectionFlow.FlowState GetFlowState()
		{
			return this.flowState;
		}
		public SortedList<CaptureFile2, ConnectionFlow.FlowFileStats> GetSegments()
		{
			return this.segments;
		}
		public int GetPacketCount()
		{
			int count = 0;
			foreach (ConnectionFlow.FlowFileStats current in this.segments.Values)
			{
				count += current.GetPacketCount();
			}
			return count;
		}
		public long GetByteCount()
		{
			return this.byteCount;
		}
		public TcpPacket.Flags GetFlags()
		{
			return new TcpPacket.Flags(this.flagsRaw);
		}
		/// <summary>
		/// Returns DateTime.MaxValue when no packet has been added. Within each file it uses the
		/// first packet by position, which is not necessarily the one with the earliest timestamp.
		/// </summary>
		public DateTime GetFirstSeen()
		{
			DateTime result = DateTime.MaxValue;
			foreach (ConnectionFlow.FlowFileStats current in this.segments.Values)
			{
				if (current.GetFirstPacket().GetTimestamp() < result)
				{
					result = current.GetFirstPacket().GetTimestamp();
				}
			}
			return result;
		}
		public DateTime GetLastSeen()
		{
			DateTime result = DateTime.MinValue;
			foreach (ConnectionFlow.FlowFileStats current in this.segments.Values)
			{
				if (current.GetLastPacket().GetTimestamp() > result)
				{
					result = current.GetLastPacket().GetTimestamp();
				}
			}
			return result;
		}
		/// <summary>
		/// With no packets, this is MinValue minus MaxValue, a large negative span.
		/// </summary>
		public TimeSpan GetDuration()
		{
			return this.GetLastSeen().Subtract(this.GetFirstSeen());
		}
		public IPEndPoint GetSourceEndpoint()
		{
			return this.sourceEndpoint;
		}
		/// <summary>
		/// The Ethernet addresses of the flow's first packet; empty on other links.
		/// </summary>
		public PhysicalAddress GetSourceMac()
		{
			return this.sourceMac;
		}
		public PhysicalAddress GetDestinationMac()
		{
			return this.destinationMac;
		}
		public ProtocolBase GetHandler()
		{
			return this.handler;
		}
		public void ProcessPacket(CapturedPacket packet)
		{
			// Equality is direction-free, so packets from both sides of the conversation pass this
			// check.
			if (!packet.GetConnection().Equals(this.connection))
			{
				throw new Exception("Invalid flowkey sent to flow class:\n" + packet.GetConnection() + "\n" + this.connection);
			}
			// Only the first packet sets these values. ToString later treats that packet's sender
			// as the source.
			if (this.sourceEndpoint == null)
			{
				this.sourceEndpoint = packet.GetSourceEndpoint();
				this.sourceMac = packet.GetSourceMac();
				this.destinationMac = packet.GetDestinationMac();
			}
			if (packet.GetTcpPacket() != null)
			{
				this.flagsRaw |= packet.GetTcpPacket().FlagsRaw;
			}
			// The first packet carrying payload, while the handler is still a ProtocolDescriptor,
			// replaces it with a ProtocolScorer. The new handler is built from the old one's
			// meters and models plus the meter weights. That packet is then handled by the new
			// scorer at the end of this method.
			if (this.calculateAttributes && this.handler is ProtocolDescriptor && packet.GetPayloadLength() > 0)
			{
                this.handler = new ProtocolScorer(this, 20, this.handler.Meters, this.handler.Models, this.meterWeights);
			}
			if (!this.segments.ContainsKey(packet.GetFrame().GetCaptureFile()))
			{
				this.segments.Add(packet.GetFrame().GetCaptureFile(), new ConnectionFlow.FlowFileStats(packet.GetFrame().GetCaptureFile()));
			}
			this.segments[packet.GetFrame().GetCaptureFile()].AddPacket(packet.GetPacket());
			this.byteCount += packet.GetPayloadLength();
			// Example TCP sequence: SYN(0), SYN-ACK(0), ACK(0), data(100), FIN(0) gives
			// SYNCHRONIZING, unchanged, unchanged, ESTABLISHED, CLOSING. For UDP, every packet
			// means ESTABLISHED. When the protocol is None, the state stays as it is.
			if (this.connection.GetProtocol() == Connection.TransportProtocol.UDP)
			{
                this.SetFlowState(ConnectionFlow.FlowState.ESTABLISHED);
			}
			else if (this.connection.GetProtocol() == Connection.TransportProtocol.TCP)
			{
				// In state NONE, an empty packet moves to SYNCHRONIZING even if it carries FIN or
				// RST.
				if (this.flowState == ConnectionFlow.FlowState.NONE && packet.GetPayloadLength() == 0)
				{
                    this.SetFlowState(ConnectionFlow.FlowState.SYNCHRONIZING);
				}
				else if (packet.GetPayloadLength() > 0)
				{
                    this.SetFlowState(ConnectionFlow.FlowState.ESTABLISHED);
				}
				else if (packet.GetPayloadLength() == 0)
				{
					// There is no null check here: a TCP connection's empty packets must carry a
					// TcpPacket.
					TcpPacket tcpPacket = packet.GetTcpPacket();
					if (tcpPacket.FlagBits.Fin || tcpPacket.FlagBits.Reset)
					{
                        this.SetFlowState(ConnectionFlow.FlowState.CLOSING);
					}
				}
			}
			// The state update and its listeners run before the handler sees the packet.
			this.handler.HandlePacket(packet);
		}
		private void SetFlowState(ConnectionFlow.FlowState newState)
		{
			// Listeners fire only on a real change and receive the state as it was before the
			// change.
			if (this.flowState != newState)
			{
				ConnectionFlow.FlowState previousState = this.flowState;
				this.flowState = newState;
				if (this.stateChanged != null)
				{
					this.stateChanged(this, previousState);
				}
			}
		}
		public override string ToString()
		{
			IPEndPoint source = this.GetSourceEndpoint();
			IPEndPoint destination;
			// The destination is whichever endpoint of the key is not the recorded source.
			if (this.connection.GetUpperEndpoint().Equals(source))
			{
				destination = this.connection.GetLowerEndpoint();
			}
			else
			{
				destination = this.connection.GetUpperEndpoint();
			}
			string text = this.connection.GetProtocol().ToString();
			// The best match's name is appended only when one exists.
			if (this.handler.ComputeBestMatch() != null && this.handler.ComputeBestMatch().Item1 != null)
			{
				text = text + " | " + this.handler.ComputeBestMatch().Item1;
			}
			return string.Concat(new string[]
			{
				source.ToString(),
				" <--> ",
				destination.ToString(),
				" | ",
				text
			});
		}
		public void MergeFrom(ConnectionFlow other)
		{
			foreach (CaptureFile2 current in other.segments.Keys)
			{
				if (!this.segments.ContainsKey(current))
				{
					// When the file is new to this flow, the other flow's FlowFileStats object
					// itself is added, so both flows then share and update it.
					this.segments.Add(current, other.segments[current]);
				}
				else
				{
					this.segments[current].Merge(other.segments[current]);
				}
			}
			// Flags, state, source endpoint, MAC addresses and handler are not merged.
			this.byteCount += other.GetByteCount();
		}
		public void ResetHandler()
		{
			// The old handler is finished first. Its models are then read to build a fresh
			// ProtocolDescriptor, and its meters are not carried over.
			this.handler.Finish();
            this.handler = new ProtocolDescriptor(this.handler.Models);
		}
	}
