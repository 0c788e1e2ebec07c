/*
 * Keeps one HostProfile per address and feeds each packet to the profiles of both connection
 * endpoints. New addresses start in a popularity list created with 1024 and move to a plain
 * dictionary once they send a packet with payload. GetHosts returns only the dictionary's
 * profiles.
 */
using System;
using System.Collections.Generic;
using System.Net;

internal sealed class HostTable {
    private PacketParser.PopularityList<string, HostProfile> hostListEphemeral;
    private Dictionary<string, HostProfile> hostList;

    public HostTable() {
        this.hostListEphemeral = new PacketParser.PopularityList<string, HostProfile>(1024);
        this.hostList = new Dictionary<string, HostProfile>();
    }

    public List<HostProfile> GetHosts() {
        return new List<HostProfile>(this.hostList.Values);
    }

    public void AddPacket(CapturedPacket packet, ConnectionFlow flow) {
        AddPacket(packet, flow, packet.GetConnection().GetLowerEndpoint().Address);
        AddPacket(packet, flow, packet.GetConnection().GetUpperEndpoint().Address);
    }

    private void AddPacket(CapturedPacket packet, ConnectionFlow flow, IPAddress ip) {
        HostProfile host = null;

        String ipString = ip.ToString();

        // The stable dictionary is checked first; on promotion the same profile object moves,
        // keeping everything it has already recorded.
        if (hostList.ContainsKey(ipString)) {
            host = hostList[ipString];
        } else if (hostListEphemeral.ContainsKey(ipString)) {
            host = hostListEphemeral[ipString];

            // if the packet carries payload sent from this address, move the entry to the stable list
            if (packet.GetPayloadLength() > 0 && packet.GetSourceEndpoint().Address.Equals(ip)) {
                this.hostListEphemeral.Remove(ipString);
                this.hostList.Add(ipString, host);
            }
        } else {
            host = new HostProfile(ip);

            if (packet.GetPayloadLength() > 0 && packet.GetSourceEndpoint().Address.Equals(ip)) {
                this.hostList.Add(ipString, host);
            } else {
                this.hostListEphemeral.Add(ipString, host);
            }
        }

        // The packet is recorded after any move, so the promoting packet is counted in the stable
        // entry.
        host.RecordPacket(packet, flow);
    }
}
