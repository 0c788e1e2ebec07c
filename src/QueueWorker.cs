using System;
using System.Collections.Generic;
using PacketParser;
using ProtocolIdentification;
using ProtocolIdentification.AttributeMeters;

/// <summary>
/// Groups packets into flows, one per connection, and collects host profiles on the way. At most
/// maxFlows flows are kept open; a flow pushed out by a newer one, or silent for longer than the
/// flow timeout in capture time, is handed out at once, and the rest when the packets end.
/// </summary>
internal sealed class QueueWorker : IDisposable
{
	private readonly TimeSpan flowTimeout;
	private readonly int idleInterval;
	private readonly Action idle;
	private readonly ICollection<ProtocolModel> models;
	private readonly List<IAttributeMeter> meters;
	private readonly bool calculateAttributes;
	private readonly IDictionary<string, int> meterWeights;
	private readonly HostTable hosts;
	private readonly PopularityList<Connection, ConnectionFlow> flows;
	private readonly List<ConnectionFlow> closedFlows;

	public QueueWorker(int flowTimeoutMinutes, int maxFlows, int idleInterval, Action idle, ICollection<ProtocolModel> models,
		List<IAttributeMeter> meters, bool calculateAttributes, IDictionary<string, int> meterWeights, bool collectHosts)
	{
		this.flowTimeout = TimeSpan.FromMinutes(flowTimeoutMinutes);
		this.idleInterval = idleInterval;
		this.idle = idle;
		this.models = models;
		this.meters = meters;
		this.calculateAttributes = calculateAttributes;
		this.meterWeights = meterWeights;
		this.hosts = collectHosts ? new HostTable() : null;
		this.closedFlows = new List<ConnectionFlow>();
		this.flows = new PopularityList<Connection, ConnectionFlow>(maxFlows);
		this.flows.PopularityLost += (key, flow) => closedFlows.Add(flow);
	}

	public IEnumerable<ConnectionFlow> aggregate(IEnumerable<CapturedPacket> packets)
	{
		int packetCount = 0;
		foreach (CapturedPacket packet in packets)
		{
			if (++packetCount % idleInterval == 0)
			{
				idle();
			}
			Connection key = packet.GetConnection();
			if (key == null)
			{
				continue;
			}
			// The least recently used flows come first, so the silent ones lead the list.
			DateTime now = packet.GetFrame().GetTimestamp();
			foreach (ConnectionFlow flow in flows.GetValueEnumerator())
			{
				if (flow.GetLastSeen().Add(flowTimeout) >= now)
				{
					break;
				}
				closedFlows.Add(flow);
			}
			foreach (ConnectionFlow flow in closedFlows)
			{
				flows.Remove(flow.GetEndpoints());
			}
			ConnectionFlow current;
			if (flows.ContainsKey(key))
			{
				current = flows[key];
			}
			else
			{
				current = new ConnectionFlow(key, models, meters, calculateAttributes, meterWeights);
				flows.Add(key, current);
			}
			current.ProcessPacket(packet);
			if (hosts != null)
			{
				hosts.AddPacket(packet, current);
			}
			foreach (ConnectionFlow flow in closedFlows)
			{
				yield return flow;
			}
			closedFlows.Clear();
		}
		foreach (ConnectionFlow flow in flows.GetValueEnumerator())
		{
			yield return flow;
		}
	}

	/// <summary>
	/// The profiles of the hosts seen, empty when hosts are not collected.
	/// </summary>
	public IEnumerable<HostProfile> getHostProfiles()
	{
		return hosts == null ? new List<HostProfile>() : hosts.GetHosts();
	}

	public void Dispose()
	{
		closedFlows.Clear();
	}
}
