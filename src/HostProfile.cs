/*
 * Builds up traffic statistics for one IP address. Callers feed each packet and its flow to
 * RecordPacket. It records the first and last times the host sent a packet, byte totals, a
 * hop-limit histogram, SYN window-size counts, TCP server ports, a two-stage UDP server-port guess
 * and the flows that carried payload. Merge folds another profile of the same address into this
 * one by the same rules. The Format methods turn the collected sets into comma-separated text, and
 * FormatPorts can tag each port with the majority OS match from its flows. Collections stay null
 * until first needed, and equality, hashing and ordering all go by the address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System;

public sealed class HostProfile : IEquatable<HostProfile>, IEqualityComparer<HostProfile>, IComparable<HostProfile> {
    private readonly IPAddress ipaddr;
    private readonly String ipAddrString;
    private HashSet<ConnectionFlow> conversations;
    private Int64 totalBytesSent;
    private Int64 totalBytesReceived;
    private DateTime firstSeen;
    private DateTime lastSeen;
    /// <summary>
    /// Histogram with 256 slots, indexed by the IP hop limit of each payload packet this host sent.
    /// </summary>
    private Int64[] hopLimits;
    /// <summary>
    /// Maps the window size of each SYN this host sent on a flow with no bytes yet to how many
    /// times it was seen.
    /// </summary>
    private Dictionary<UInt16, Int32> initialWindows;
    /// <summary>
    /// Source ports of SYN-ACKs this host sent in flows that another host opened.
    /// </summary>
    private HashSet<UInt16> tcpServerPorts;
    private HashSet<UInt16> udpServerPorts;
    /// <summary>
    /// UDP ports this host answered from once with a port not lower than the peer's; a second
    /// sighting, here or through Merge, moves the port to udpServerPorts.
    /// </summary>
    private HashSet<UInt16> udpCandidatePorts;
    private String hostnameFromDns;

    public HostProfile(IPAddress ip) {
        this.ipaddr = ip;
        this.ipAddrString = ip.ToString();
        // Starting at the extremes lets the first packet the host sends replace both times; a host
        // that never sends anything keeps these values.
        this.firstSeen = DateTime.MaxValue;
        this.lastSeen = DateTime.MinValue;
        this.hopLimits = null;
        this.initialWindows = null;
        this.tcpServerPorts = null;
        this.udpServerPorts = null;
        this.udpCandidatePorts = null;
        this.conversations = null;
        this.hostnameFromDns = "none";
    }

    public IPAddress GetAddress() {
        return this.ipaddr;
    }

    public String GetAddressText() {
        return this.ipAddrString;
    }

    public HashSet<ConnectionFlow> GetConversations() {
        return this.conversations;
    }

    public Int64 GetOutboundBytes() {
        return this.totalBytesSent;
    }

    public Int64 GetInboundBytes() {
        return this.totalBytesReceived;
    }

    public DateTime GetFirstSeen() {
        return this.firstSeen;
    }

    public DateTime GetLastSeen() {
        return this.lastSeen;
    }

    public String GetLabel() {
        return this.hostnameFromDns;
    }

    public String GetTitle() {
        return StringResources.Lookup(520814510);
    }

    public void Merge(HostProfile other) {
        // Only profiles of the same address may be combined; the message text comes from string
        // resources.
        if (!this.ipAddrString.Equals(other.ipAddrString)) {
            throw new Exception(StringResources.Lookup(520814563) + this.ipAddrString + StringResources.Lookup(520808283) + other.ipAddrString);
        }

        // Keeps the earlier first-seen and the later last-seen, so an unset extreme on either side
        // never wins over a real time.
        if (this.firstSeen > other.firstSeen) {
            this.firstSeen = other.firstSeen;
        }

        if (this.lastSeen < other.lastSeen) {
            this.lastSeen = other.lastSeen;
        }

        // Each collection on this side is created even when the other side has none, so after
        // Merge none of the six is null.
        if (null == this.conversations) {
            this.conversations = new HashSet<ConnectionFlow>();
        }

        if (null != other.conversations) {
            foreach (ConnectionFlow conversation in other.conversations) {
                this.conversations.Add(conversation);
            }
        }

        this.totalBytesSent += other.totalBytesSent;
        this.totalBytesReceived += other.totalBytesReceived;

        if (null == this.hopLimits) {
            this.hopLimits = new Int64[256];
        }

        // Both arrays have 256 slots, so counts add slot by slot; 3 packets at hop limit 64 here
        // and 2 there give 5.
        if (null != other.hopLimits) {
            for (Int32 i = 0; i < this.hopLimits.Length; ++i) {
                this.hopLimits[i] += other.hopLimits[i];
            }
        }

        if (null == this.initialWindows) {
            this.initialWindows = new Dictionary<ushort, int>();
        }

        if (null != other.initialWindows) {
            // Window sizes seen on both sides have their SYN counts summed; new ones are copied
            // over.
            foreach (KeyValuePair<UInt16, Int32> kvp in other.initialWindows) {
                if (this.initialWindows.ContainsKey(kvp.Key)) {
                    this.initialWindows[kvp.Key] += kvp.Value;
                } else {
                    this.initialWindows.Add(kvp.Key, kvp.Value);
                }
            }
        }

        if (null == this.tcpServerPorts) {
            this.tcpServerPorts = new HashSet<ushort>();
        }

        if (null != other.tcpServerPorts) {
            foreach (UInt16 port in other.tcpServerPorts) {
                if (!this.tcpServerPorts.Contains(port)) {
                    this.tcpServerPorts.Add(port);
                }
            }
        }

        if (null == this.udpCandidatePorts) {
            this.udpCandidatePorts = new HashSet<ushort>();
        }

        if (null == this.udpServerPorts) {
            this.udpServerPorts = new HashSet<ushort>();
        }

        if (null != other.udpCandidatePorts) {
            // a port that both profiles saw as a candidate counts as a listening port
            foreach (UInt16 port in other.udpCandidatePorts) {
                if (this.udpCandidatePorts.Contains(port)) {
                    if (!this.udpServerPorts.Contains(port)) {
                        this.udpServerPorts.Add(port);
                    }

                    this.udpCandidatePorts.Remove(port);
                } else if (!this.udpServerPorts.Contains(port)) {
                    this.udpCandidatePorts.Add(port);
                }
            }
        }

        if (null != other.udpServerPorts) {
            foreach (UInt16 port in other.udpServerPorts) {
                if (!this.udpServerPorts.Contains(port)) {
                    this.udpServerPorts.Add(port);
                }
            }
        }
    }

    /// <summary>
    /// Lists every hop limit with a non-zero count in ascending order, such as "64, 128", trimming
    /// the trailing separator; no counts gives an empty string.
    /// </summary>
    public String FormatHopLimits() {
        if (this.hopLimits == null) {
            return String.Empty;
        }

        StringBuilder sb = new StringBuilder();
        for (Int32 i = 0; i < this.hopLimits.Length; ++i) {
            if (this.hopLimits[i] > 0) {
                sb.Append(i.ToString() + ", ");
            }
        }

        if (sb.Length > 2) {
            return sb.ToString(0, sb.Length - 2);
        } else {
            return sb.ToString();
        }
    }

    /// <summary>
    /// Lists the distinct SYN window sizes in the dictionary's enumeration order, without counts or
    /// sorting, and trims the trailing separator.
    /// </summary>
    public String FormatWindowSizes() {
        if (this.initialWindows == null) {
            return String.Empty;
        }

        StringBuilder sb = new StringBuilder();
        foreach (UInt16 key in this.initialWindows.Keys) {
            sb.Append(key + ", ");
        }

        if (sb.Length > 2) {
            return sb.ToString(0, sb.Length - 2);
        } else {
            return sb.ToString();
        }
    }

    /// <summary>
    /// Returns the window size with the highest SYN count and its share of all counts as a fraction
    /// from 0 to 1; on a tie the first key enumerated wins because the comparison is strict. For
    /// {64240: 3, 65535: 1} it returns 64240 and 0.75; no data gives 0 and 0.
    /// </summary>
    private UInt16 GetMostCommonInitialWindow(out Double percentCommon) {
        Int32 totalCountOfInitialWindows = 0;
        Int32 maxCountOfInitialWindow = 0;
        UInt16 mostCommonInitialWindow = 0;

        if (this.initialWindows == null) {
            percentCommon = 0;
            return 0;
        }

        foreach (KeyValuePair<UInt16, Int32> kvp in this.initialWindows) {
            totalCountOfInitialWindows += kvp.Value;
            if (kvp.Value > maxCountOfInitialWindow) {
                maxCountOfInitialWindow = kvp.Value;
                mostCommonInitialWindow = kvp.Key;
            }
        }

        if (totalCountOfInitialWindows == 0) {
            percentCommon = 0;
            return 0;
        }

        percentCommon = 1.0 * maxCountOfInitialWindow / totalCountOfInitialWindows;
        return mostCommonInitialWindow;
    }

    /// <summary>
    /// Builds a sorted, comma-separated list of this host's server ports for TCP or UDP; any other
    /// protocol, or no ports, gives an empty string.
    /// </summary>
    public String FormatPorts(Connection.TransportProtocol protocol, Boolean displayOsInfo) {
        StringBuilder sb = new StringBuilder();

        HashSet<UInt16> portsListenedTo;
        if (protocol == Connection.TransportProtocol.TCP) {
            portsListenedTo = this.tcpServerPorts;
        } else if (protocol == Connection.TransportProtocol.UDP) {
            portsListenedTo = this.udpServerPorts;
        } else {
            return String.Empty;
        }

        if (portsListenedTo == null || portsListenedTo.Count == 0) {
            return String.Empty;
        }

        // get most common OS for each port
        Dictionary<UInt16, String> mostCommonOsForPort = new Dictionary<ushort, string>();
        // When OS info is wanted, each flow is tied to the listening port of this host that it
        // reached, checking the lower endpoint first.
        if (displayOsInfo && null != this.conversations) {
            // build list of os versions used to access each port
            Dictionary<UInt16, Dictionary<String, Int32>> osCountPerPort = new Dictionary<ushort, Dictionary<String, Int32>>();
            foreach (ConnectionFlow conversation in this.conversations) {
                UInt16? portAccessed = null;
                if (conversation.GetEndpoints().GetLowerEndpoint().Address.Equals(this.ipaddr)
                    && portsListenedTo.Contains((UInt16)conversation.GetEndpoints().GetLowerEndpoint().Port)) {
                    portAccessed = (UInt16)conversation.GetEndpoints().GetLowerEndpoint().Port;
                } else if (conversation.GetEndpoints().GetUpperEndpoint().Address.Equals(this.ipaddr)
                    && portsListenedTo.Contains((UInt16)conversation.GetEndpoints().GetUpperEndpoint().Port)) {
                    portAccessed = (UInt16)conversation.GetEndpoints().GetUpperEndpoint().Port;
                }

                if (null == portAccessed) {
                    continue;
                }

                Tuple<String, Double> bestMatch = conversation.GetHandler().ComputeBestMatch();
                // Flows with no match, or whose match score is 7.6 or higher, are left out of the
                // OS tally.
                if (null == bestMatch || bestMatch.Item2 >= 7.6) {
                    continue;
                }

                String safeOsString = bestMatch.Item1;
                if (!osCountPerPort.ContainsKey(portAccessed.Value)) {
                    osCountPerPort.Add(portAccessed.Value, new Dictionary<String, Int32>());
                }

                Dictionary<String, Int32> dictOs = osCountPerPort[portAccessed.Value];
                if (!dictOs.ContainsKey(safeOsString)) {
                    dictOs.Add(safeOsString, 1);
                } else {
                    dictOs[safeOsString]++;
                }
            }

            foreach (KeyValuePair<UInt16, Dictionary<String, Int32>> osOccurences in osCountPerPort) {
                Int32 portCountMax = 0;
                Int32 portCountsSum = 0;
                String mostCommonOsForThisPort = null;
                foreach (KeyValuePair<String, Int32> osOccurence in osOccurences.Value) {
                    portCountsSum += osOccurence.Value;
                    if (osOccurence.Value > portCountMax) {
                        portCountMax = osOccurence.Value;
                        mostCommonOsForThisPort = osOccurence.Key;
                    }
                }

                // An OS is shown only when it holds a strict majority of its port's tallied flows,
                // using integer halving: {A: 3, B: 2} sums to 5, 5 / 2 is 2 and 3 > 2 picks A,
                // while {A: 2, B: 2} picks none.
                if (portCountMax > 0 && null != mostCommonOsForThisPort && portCountMax > portCountsSum / 2) {
                    mostCommonOsForPort.Add(osOccurences.Key, mostCommonOsForThisPort);
                }
            }
        }

        // Sorting makes the output independent of set order, giving for example "53 (A), 80".
        UInt16[] listenedPortArray = portsListenedTo.ToArray();
        Array.Sort(listenedPortArray);

        foreach (UInt16 port in listenedPortArray) {
            sb.Append(port.ToString());
            if (displayOsInfo && mostCommonOsForPort.ContainsKey(port)) {
                sb.Append(" (" + mostCommonOsForPort[port] + ")");
            }

            sb.Append(", ");
        }

        // The earlier count check guarantees at least one port, so there is always a trailing ", "
        // to cut.
        return sb.ToString(0, sb.Length - 2);
    }

    /// <summary>
    /// Updates this profile with one packet of a flow. The same packet reaches the profiles of both
    /// endpoints, so each branch first checks which side this address is on.
    /// </summary>
    public void RecordPacket(CapturedPacket packet, ConnectionFlow flow) {
        // Only packets sent from this address move the first-seen and last-seen times.
        if (packet.GetSourceEndpoint().Address.Equals(this.ipaddr)) {
            if (packet.GetFrame().GetTimestamp() < this.firstSeen) {
                this.firstSeen = packet.GetFrame().GetTimestamp();
            }

            if (packet.GetFrame().GetTimestamp() > this.lastSeen) {
                this.lastSeen = packet.GetFrame().GetTimestamp();
            }
        }

        // UDP server guess, made only when the flow's packet count is exactly 2, the flow's client
        // is another host, and this host sent the packet.
        if (flow.GetEndpoints().GetProtocol() == Connection.TransportProtocol.UDP && flow.GetPacketCount() == 2 && null != flow.GetSourceEndpoint()) {
            if (!flow.GetSourceEndpoint().Address.Equals(this.ipaddr)) {
                if (packet.GetSourceEndpoint().Address.Equals(this.ipaddr)) {
                    UInt16 localPort = (UInt16)packet.GetSourceEndpoint().Port;

                    // A port already seen once as a candidate is confirmed as a server on this
                    // second sighting.
                    if (this.udpCandidatePorts != null && this.udpCandidatePorts.Contains(localPort)) {
                        this.udpCandidatePorts.Remove(localPort);
                        if (null == this.udpServerPorts) {
                            this.udpServerPorts = new HashSet<ushort>();
                        }

                        this.udpServerPorts.Add(localPort);
                    } else if (localPort < packet.GetDestinationEndpoint().Port) {
                        if (null == this.udpServerPorts) {
                            this.udpServerPorts = new HashSet<ushort>();
                        }

                        if (!this.udpServerPorts.Contains(localPort)) {
                            this.udpServerPorts.Add(localPort);
                        }
                    } else if (null == this.udpCandidatePorts || !this.udpCandidatePorts.Contains(localPort)) {
                        if (null == this.udpServerPorts || !this.udpServerPorts.Contains(localPort)) {
                            if (null == this.udpCandidatePorts) {
                                this.udpCandidatePorts = new HashSet<ushort>();
                            }

                            this.udpCandidatePorts.Add(localPort);
                        }
                    }
                }
            }
        }

        // Packets without payload feed only the SYN statistics and never count as traffic or
        // conversations.
        if (packet.GetPayloadLength() == 0) {
            // A zero byte count on the flow limits this to handshake packets before any data; each
            // SYN this host sends, with or without ACK, adds its window size.
            if (flow.GetByteCount() == 0 && flow.GetEndpoints().GetProtocol() == Connection.TransportProtocol.TCP) {
                if (packet.GetSourceEndpoint().Address.Equals(this.ipaddr) && packet.GetTcpPacket() is PacketParser.Packets.TcpPacket) {
                    PacketParser.Packets.TcpPacket possibleSyn = packet.GetTcpPacket();
                    if (possibleSyn.FlagBits.Synchronize) {
                        if (null == this.initialWindows) {
                            this.initialWindows = new Dictionary<ushort, int>();
                        }

                        if (this.initialWindows.ContainsKey(possibleSyn.WindowSize)) {
                            this.initialWindows[possibleSyn.WindowSize]++;
                        } else {
                            this.initialWindows.Add(possibleSyn.WindowSize, 1);
                        }

                        // A SYN-ACK from this host in a flow opened by another host marks its
                        // source port as a TCP server port.
                        if (possibleSyn.FlagBits.Acknowledgement && flow.GetSourceEndpoint() != null && !flow.GetSourceEndpoint().Address.Equals(this.ipaddr)) {
                            if (null == this.tcpServerPorts) {
                                this.tcpServerPorts = new HashSet<ushort>();
                            }

                            if (!this.tcpServerPorts.Contains(possibleSyn.SourcePort)) {
                                this.tcpServerPorts.Add(possibleSyn.SourcePort);
                            }
                        }
                    }
                }
            }
        } else {
            // Only flows that carried payload are kept as conversations, and each flow is kept
            // once.
            if (null == this.conversations) {
                this.conversations = new HashSet<ConnectionFlow>();
            }

            if (!this.conversations.Contains(flow)) {
                this.conversations.Add(flow);
            }

            if (packet.GetSourceEndpoint().Address.Equals(this.ipaddr)) {
                this.totalBytesSent += packet.GetPayloadLength();
                if (null == this.hopLimits) {
                    this.hopLimits = new Int64[256];
                }

                // The 256 slots cover every 8-bit hop limit value from 0 to 255, so the value
                // indexes the array directly.
                this.hopLimits[packet.GetIpPacket().HopLimit]++;
            } else if (packet.GetDestinationEndpoint().Address.Equals(this.ipaddr)) {
                this.totalBytesReceived += packet.GetPayloadLength();
            }
        }
    }

    /// <summary>
    /// Resolves to the two-argument overload below, so equality compares address text.
    /// </summary>
    public bool Equals(HostProfile other) {
        return Equals(this, other);
    }

    public Boolean Equals(HostProfile x, HostProfile y) {
        return x.ipAddrString.Equals(y.ipAddrString);
    }

    public Int32 GetHashCode(HostProfile x) {
        return this.ipAddrString.GetHashCode();
    }

    /// <summary>
    /// Profiles of the same address are equal, so they hash alike.
    /// </summary>
    public override Int32 GetHashCode() {
        return this.ipAddrString.GetHashCode();
    }

    public int CompareTo(HostProfile other) {
        return GuiExtensions.CompareAddresses(this.ipaddr, other.ipaddr);
    }
}
