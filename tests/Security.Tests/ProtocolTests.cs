/*
 * Tests protocol identification: flows on unusual ports are named from their payload bytes and the
 * host grid shows the names, and ProtocolScorer applies meter weights, counts only its sample of
 * packets and ignores meters that measure nothing. Score builds two one-value models and feeds UDP
 * payloads straight to a scorer, so each case is decided by which model's values the bytes match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PacketDotNet;
using ProtocolIdentification;
using ProtocolIdentification.AttributeMeters;
using Xunit;

public class ProtocolTests
{
	[Fact]
	public void FlowsOnUnusualPortsAreNamedFromTheirBytes()
	{
		// Fixed seed, so the noise bytes and the resulting score are the same each run.
		var random = new Random(5);
		Func<int, byte[]> noise = length => { var bytes = new byte[length]; random.NextBytes(bytes); return bytes; };
		var frames = new List<byte[]>();
		frames.AddRange(Captures.TcpSession("10.0.0.1", 50000, "10.0.0.2", 8081, Captures.Text("GET /a HTTP/1.1\r\n\r\n"), Captures.Text("HTTP/1.1 200 OK\r\n\r\n")));
		frames.AddRange(Captures.TcpSession("10.0.0.1", 50001, "10.0.0.3", 9443, new byte[] { 0x16, 3, 1, 0, 0xc8, 1, 0, 0, 0xc4, 3, 3 }, new byte[] { 0x16, 3, 3, 0, 0x5a, 2, 0, 0, 0x56, 3, 3 }));
		frames.AddRange(Captures.TcpSession("10.0.0.1", 50002, "10.0.0.4", 2222, Captures.Text("SSH-2.0-OpenSSH_9.2\r\n"), Captures.Text("SSH-2.0-OpenSSH_9.2\r\n")));
		frames.AddRange(Captures.UdpExchange("10.0.0.1", 50003, "10.0.0.5", 5300, Captures.DnsQuery(false), Captures.DnsQuery(true)));
		// Three 60-byte random payloads that should match no model well.
		frames.AddRange(Captures.TcpSession("10.0.0.1", 50004, "10.0.0.6", 7777, noise(60), noise(60), noise(60)));
		string path = Captures.WritePcap("protocols.pcap", frames);
		using (MainForm form = MainFormTests.OpenWindow())
		{
			Captures.Wait(form.OpenCaptures(new[] { path }));

			var flows = MainFormTests.Table(form, "flowGrid").Rows.Cast<DataRow>().Select(row => (ConnectionFlow)row["Flow"]).ToList();
			// Finds the flow by its upper endpoint's port and returns the best protocol name and
			// its score.
			Func<int, Tuple<string, double>> match = port => flows.Single(flow => flow.GetEndpoints().GetUpperEndpoint().Port == port).GetHandler().ComputeBestMatch();
			Assert.Equal("HTTP", match(8081).Item1);
			Assert.Equal("TLS", match(9443).Item1);
			Assert.Equal("SSH", match(2222).Item1);
			Assert.Equal("DNS", match(5300).Item1);
			// The random flow's best score must be at least 7.6.
			Assert.True(match(7777).Item2 >= 7.6);
			DataTable hosts = MainFormTests.Table(form, "hostGrid");
			// An identified port is shown with its protocol in parentheses.
			Assert.Equal("8081 (HTTP)", hosts.Rows.Find("10.0.0.2")["TCP ports"]);
			Assert.Equal("5300 (DNS)", hosts.Rows.Find("10.0.0.5")["UDP ports"]);
			// The noise flow's port is shown bare.
			Assert.Equal("7777", hosts.Rows.Find("10.0.0.6")["TCP ports"]);
		}
	}

	/// <summary>
	/// Measures one byte of the payload, or nothing.
	/// </summary>
	private sealed class ByteMeter : IAttributeMeter
	{
		private readonly int position;

		public ByteMeter(string name, int position)
		{
			AttributeName = name;
			this.position = position;
		}

		public string AttributeName { get; private set; }

		public IEnumerable<int> GetMeasurements(byte[] data, int payloadOffset, int payloadLength, DateTime timestamp, AttributeFingerprintHandler.PacketDirection direction, int packetIndex)
		{
			// A negative position yields no measurement; otherwise the single byte at that payload
			// offset.
			return position < 0 ? new int[0] : new[] { (int)data[payloadOffset + position] };
		}
	}

	private static ProtocolModel Model(string name, ICollection<IAttributeMeter> meters, params Tuple<string, int>[] fingerprints)
	{
		var model = new ProtocolModel(name);
		// Fingerprints whose meter is not in the set are left out, so a model only has
		// fingerprints for meters in use.
		foreach (var fingerprint in fingerprints.Where(known => meters.Any(meter => meter.AttributeName == known.Item1)))
		{
			// One value seen 1000 times: by AttributeFingerprintHandler's smoothing, that value
			// costs about 0.0014 bits and any other about 9.97 bits.
			model.AttributeFingerprintHandlers[fingerprint.Item1] = new AttributeFingerprintHandler(fingerprint.Item1, new Dictionary<int, long> { { fingerprint.Item2, 1000 } });
		}
		return model;
	}

	private static Tuple<string, double> Score(int sampleSize, IDictionary<string, int> weights, ICollection<IAttributeMeter> meters, params byte[][] payloads)
	{
		// Model A knows the first byte 1 and B the second byte 2; the empty meter measures nothing.
		var models = new[] { Model("A", meters, Tuple.Create("first", 1), Tuple.Create("second", 9), Tuple.Create("empty", 0)), Model("B", meters, Tuple.Create("first", 9), Tuple.Create("second", 2), Tuple.Create("empty", 0)) };
		var flow = new ConnectionFlow(null, models, meters.ToList(), true, weights);
		var scorer = new ProtocolScorer(flow, sampleSize, meters, models, weights);
		foreach (byte[] payload in payloads)
		{
			// Every payload goes out as a UDP frame on the same ports, so all packets fall in one
			// flow.
			byte[] bytes = Captures.Frame("10.0.0.1", 1000, "10.0.0.2", 2000, null, payload);
			var packet = new Packet(null, 0, 1, Captures.Start, (uint)bytes.Length, (uint)bytes.Length);
			scorer.HandlePacket(new CapturedPacket(new Frame2(null, packet, bytes, Captures.Start), new PacketParser.Frame(bytes, Captures.Start, LinkLayers.Ethernet, 1, false, true)));
		}
		return scorer.ComputeBestMatch();
	}

	[Fact]
	public void TheScorerWeighsMetersCountsOnlyTheSampleAndSkipsMetersWithoutValues()
	{
		var first = new ByteMeter("first", 0);
		var second = new ByteMeter("second", 1);
		var both = new IAttributeMeter[] { first, second };
		byte[] fitsBoth = { 1, 2 };
		// {1, 2} fits A on "first" and B on "second", so the meter with the larger weight decides
		// the winner.
		Assert.Equal("A", Score(20, new Dictionary<string, int> { { "first", 2 }, { "second", 1 } }, both, fitsBoth).Item1);
		Assert.Equal("B", Score(20, new Dictionary<string, int> { { "first", 1 }, { "second", 2 } }, both, fitsBoth).Item1);

		var equal = new Dictionary<string, int> { { "first", 1 }, { "second", 1 } };
		byte[] fitsB = { 9, 2 };
		// {1, 9} fits A fully and each {9, 2} fits B fully; with a sample of 3, B wins two packets
		// to one.
		Assert.Equal("B", Score(3, equal, both, new byte[] { 1, 9 }, fitsB, fitsB).Item1);
		// With a sample of 1 only the first packet counts, so A wins.
		Assert.Equal("A", Score(1, equal, both, new byte[] { 1, 9 }, fitsB, fitsB).Item1);

		var empty = new ByteMeter("empty", -1);
		Tuple<string, double> alone = Score(20, new Dictionary<string, int> { { "first", 1 } }, new IAttributeMeter[] { first }, fitsBoth);
		Tuple<string, double> withEmpty = Score(20, new Dictionary<string, int> { { "first", 1 }, { "empty", 5 } }, new IAttributeMeter[] { first, empty }, fitsBoth);
		Assert.Equal("A", withEmpty.Item1);
		// The empty meter measures nothing, so even with weight 5 it leaves the score unchanged to
		// nine decimal places.
		Assert.Equal(alone.Item2, withEmpty.Item2, 9);
	}
}
