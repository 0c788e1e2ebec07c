/*
 * Checks the export paths: selected flows written to a file reopen with exactly their packets and
 * times, flows from captures of different link types are merged into pcapng, and a PcapNgWriter
 * reports itself open until Close. Captures are opened through a fresh main window and read back
 * from its flow grid.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

public class ExportTests
{
	private static List<DataRow> Flows(string path)
	{
		// The window is disposed before the rows are returned; the rows are only read for their
		// values afterwards.
		using (MainForm form = MainFormTests.OpenWindow())
		{
			Captures.Wait(form.OpenCaptures(new[] { path }));
			// Rows are ordered by the upper endpoint's port, so indices are stable across runs.
			return MainFormTests.Table(form, "flowGrid").Rows.Cast<DataRow>().OrderBy(row => ((ConnectionFlow)row["Flow"]).GetEndpoints().GetUpperEndpoint().Port).ToList();
		}
	}

	[Fact]
	public void ExportedFlowsOpenAgainWithAllTheirPacketsAndNoOthers()
	{
		var frames = new List<byte[]>();
		frames.AddRange(Captures.TcpSession("10.0.0.1", 50000, "10.0.0.2", 80, Captures.Text("GET / HTTP/1.1\r\n\r\n"), Captures.Text("HTTP/1.1 200 OK\r\n\r\n")));
		frames.AddRange(Captures.UdpExchange("10.0.0.1", 50001, "10.0.0.3", 53, Captures.DnsQuery(false), Captures.DnsQuery(true)));
		frames.AddRange(Captures.TcpSession("10.0.0.1", 50002, "10.0.0.4", 443, new byte[] { 0x16, 3, 1, 0, 5 }));
		List<DataRow> flows = Flows(Captures.WritePcap("export-source.pcap", frames));
		// Ports order as 53, 80, 443, so this picks the DNS exchange and the TLS session and
		// leaves out HTTP.
		var chosen = new List<ConnectionFlow> { (ConnectionFlow)flows[0]["Flow"], (ConnectionFlow)flows[2]["Flow"] };

		CaptureFile2 written;
		using (MainForm form = MainFormTests.OpenWindow())
		{
			written = form.ExportFlows(chosen, Captures.PathOf("export.pcap"));
			form.Close();
		}
		Assert.True(written.GetFileInfo().Exists);
		Assert.False(written.IsPcapNg);
		List<DataRow> exported = Flows(written.GetFileInfo().FullName);
		// Only the two chosen flows come back, in port order.
		Assert.Equal(new[] { 53, 443 }, exported.Select(row => ((ConnectionFlow)row["Flow"]).GetEndpoints().GetUpperEndpoint().Port));
		// The UDP exchange has 2 packets; the one-payload TCP session has 3 handshake, 1 data and
		// 1 FIN.
		Assert.Equal(new object[] { 2, 5 }, exported.Select(row => row["Packets"]));
		// Export must keep each packet's time, so first-seen and last-seen match the source flows.
		Assert.Equal(chosen.Select(flow => flow.GetFirstSeen()), exported.Select(row => ((ConnectionFlow)row["Flow"]).GetFirstSeen()));
		Assert.Equal(chosen.Select(flow => flow.GetLastSeen()), exported.Select(row => ((ConnectionFlow)row["Flow"]).GetLastSeen()));
	}

	[Fact]
	public void FlowsOfDifferentLinkTypesAreExportedAsPcapNg()
	{
		var ethernet = Captures.TcpSession("10.0.0.1", 50000, "10.0.0.2", 80, Captures.Text("GET / HTTP/1.1\r\n\r\n"), Captures.Text("HTTP/1.1 200 OK\r\n\r\nbody"));
		var raw = new List<byte[]>
		{
			Captures.Frame("10.0.1.1", 40000, "10.0.1.2", 53, null, Captures.DnsQuery(false), false),
			Captures.Frame("10.0.1.2", 53, "10.0.1.1", 40000, null, Captures.DnsQuery(true), false),
			Captures.Frame("10.0.1.1", 40000, "10.0.1.2", 53, null, Captures.Text("abc"), false)
		};
		// The Ethernet flows and the raw IP flows come from separate captures, the second written
		// with link type 101.
		var chosen = Flows(Captures.WritePcap("ethernet.pcap", ethernet)).Concat(Flows(Captures.WritePcap("raw.pcap", raw, 101))).Select(row => (ConnectionFlow)row["Flow"]).ToList();

		CaptureFile2 written = CaptureFile2.MergeFlows(chosen, Captures.PathOf("mixed"), null);

		Assert.True(written.IsPcapNg);
		List<DataRow> exported = Flows(written.GetFileInfo().FullName);
		Assert.Equal(new[] { 53, 80 }, exported.Select(row => ((ConnectionFlow)row["Flow"]).GetEndpoints().GetUpperEndpoint().Port));
		Assert.Equal(new object[] { 3, 6 }, exported.Select(row => row["Packets"]));
		// DNS payloads are 29 + 29 + 3 = 61 bytes; the HTTP request is 18 bytes and the response
		// 23, giving 41.
		Assert.Equal(new object[] { 61L, 41L }, exported.Select(row => row["Payload bytes"]));
	}

	[Fact]
	public void APcapNgWriterIsOpenUntilClosedAndMayStillBeDisposed()
	{
		string path = Captures.PathOf("closed.pcap");
		// A writer for a single Ethernet link type, buffered at 4096 bytes.
		var writer = new PcapNgWriter(ref path, System.IO.FileMode.Create, 4096, true, new SortedSet<PcapFileHandler.PcapFrame.DataLinkTypeEnum> { PcapFileHandler.PcapFrame.GetDataLinkType(1) });
		Assert.True(writer.IsOpen);
		writer.Close();
		Assert.False(writer.IsOpen);
		// Disposing after Close must not throw.
		writer.Dispose();
	}
}
