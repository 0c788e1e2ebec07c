/*
 * Drives the main window end to end: opening pcap, pcapng and gzip'd captures together fills the
 * flow and host grids, a record with impossible lengths is dropped without stopping the analysis,
 * all three pcapng packet block kinds are read, and a filtered pipeline ends after its last kept
 * frame. Table and OpenWindow are shared with the other test classes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class MainFormTests
{
	internal static DataTable Table(MainForm form, string gridName)
	{
		// Finds the first control with that name at any depth and reads its DataSource as a
		// DataTable.
		return (DataTable)((DataGridView)form.Controls.Find(gridName, true)[0]).DataSource;
	}

	internal static MainForm OpenWindow()
	{
		var form = new MainForm();
		// Shown so the window exists and can process messages while captures load.
		form.Show();
		return form;
	}

	[Fact]
	public void OpeningCapturesTogetherListsEachFlowAndTheServers()
	{
		var http = Captures.TcpSession("10.0.0.1", 50000, "10.0.0.2", 80, Captures.Text("GET / HTTP/1.1\r\n\r\n"), Captures.Text("HTTP/1.1 200 OK\r\n\r\nhi"));
		var dns = Captures.UdpExchange("10.0.0.1", 50001, "10.0.0.3", 53, Captures.DnsQuery(false), Captures.DnsQuery(true));
		var other = Captures.TcpSession("10.0.0.1", 50002, "10.0.0.4", 22, Captures.Text("SSH-2.0-x\r\n"));
		string pcap = Captures.WritePcap("open-http.pcap", http);
		// The three captures are offset by 0, 1 and 2 seconds and come in three formats, all
		// opened in one call.
		string pcapng = Captures.WritePcapNg("open-dns.pcapng", dns, 1);
		string gzip = Captures.Gzip(Captures.WritePcap("open-ssh.pcap", other, 1, 2));
		using (MainForm form = OpenWindow())
		{
			Captures.Wait(form.OpenCaptures(new[] { pcap, pcapng, gzip }));

			var flows = Table(form, "flowGrid").Rows.Cast<DataRow>().ToDictionary(row => ((ConnectionFlow)row["Flow"]).GetEndpoints().GetUpperEndpoint().Port);
			Assert.Equal(new[] { 22, 53, 80 }, flows.Keys.OrderBy(port => port));
			// 3 handshake frames, 2 data frames and 1 FIN.
			Assert.Equal(6, flows[80]["Packets"]);
			// 18 bytes of request plus 21 of response.
			Assert.Equal(39L, flows[80]["Payload bytes"]);
			Assert.Equal(2, flows[53]["Packets"]);
			DataTable hosts = Table(form, "hostGrid");
			Assert.StartsWith("80", (string)hosts.Rows.Find("10.0.0.2")["TCP ports"]);
			Assert.StartsWith("53", (string)hosts.Rows.Find("10.0.0.3")["UDP ports"]);
			Assert.Equal("128", hosts.Rows.Find("10.0.0.2")["Hop limits"]);
			// Every TCP frame built by Frame has window size 64240.
			Assert.Equal("64240", hosts.Rows.Find("10.0.0.1")["Window sizes"]);
		}
	}

	[Fact]
	public void ACorruptRecordHeaderIsSkippedAndTheAnalysisFinishes()
	{
		var frames = Captures.TcpSession("10.0.0.1", 50000, "10.0.0.2", 80, Captures.Text("GET / HTTP/1.1\r\n\r\n"), Captures.Text("HTTP/1.1 200 OK\r\n\r\n"));
		string path = Captures.WritePcap("corrupt.pcap", frames);
		// The third record's captured and original lengths become far too large.
		byte[] bytes = System.IO.File.ReadAllBytes(path);
		// Start of the third record: the 24-byte global header, then two 16-byte record headers
		// with their frames.
		int third = 24 + 16 + frames[0].Length + 16 + frames[1].Length;
		// Bytes 8 to 15 hold the captured and original lengths, both set to 0xffffffff.
		for (int i = 8; i < 16; i++)
		{
			bytes[third + i] = 0xff;
		}
		System.IO.File.WriteAllBytes(path, bytes);
		using (MainForm form = OpenWindow())
		{
			Captures.Wait(form.OpenCaptures(new[] { path }));

			DataRow flow = Table(form, "flowGrid").Rows.Cast<DataRow>().Single();
			// Only the corrupted record is lost, so 5 of the 6 packets remain.
			Assert.Equal(frames.Count - 1, flow["Packets"]);
		}
	}

	[Fact]
	public void PcapNgPacketsOfEachBlockKindAreReadAndDrawnOnTheTimeline()
	{
		// Block types 3 (simple) and 2 (obsolete); the third file uses the default enhanced block
		// 6.
		string simple = Captures.WritePcapNg("simple.pcapng", Captures.TcpSession("10.0.0.1", 50000, "10.0.0.2", 22, Captures.Text("SSH-2.0-x\r\n")), 0, 3);
		string obsolete = Captures.WritePcapNg("obsolete.pcapng", Captures.TcpSession("10.0.0.1", 50001, "10.0.0.2", 22, Captures.Text("SSH-2.0-x\r\n")), 0, 2);
		string enhanced = Captures.WritePcapNg("enhanced.pcapng", Captures.TcpSession("10.0.0.1", 50002, "10.0.0.2", 22, Captures.Text("SSH-2.0-x\r\n")));
		using (MainForm form = OpenWindow())
		{
			Captures.Wait(form.OpenCaptures(new[] { simple, obsolete }));

			// Each one-payload session is 3 + 1 + 1 = 5 packets.
			Assert.Equal(new object[] { 5, 5 }, Table(form, "flowGrid").Rows.Cast<DataRow>().Select(row => row["Packets"]));
		}
		using (MainForm form = OpenWindow())
		{
			Captures.Wait(form.OpenCaptures(new[] { enhanced }));

			// The capture alone spans its flow's time, so the flow's band fills the timeline; a
			// timeline that begins after the flow has started is drawn from its first column.
			DataRow row = Table(form, "flowGrid").Rows[0];
			var band = (Bitmap)row["Timeline"];
			// The band's first and last columns must both be drawn with alpha 0x88.
			Assert.Equal(new byte[] { 0x88, 0x88 }, new[] { band.GetPixel(0, 0).A, band.GetPixel(band.Width - 1, 0).A });
			var flow = (ConnectionFlow)row["Flow"];
			// A timeline starting 20 ms after the flow's first packet must still be drawn from
			// column 0.
			Assert.Equal(0x88, new TimelineBitmap(flow.GetFirstSeen().AddMilliseconds(20), flow.GetFirstSeen().AddSeconds(1), 1).DrawSession(flow).GetPixel(0, 0).A);
		}
	}

	/// <summary>
	/// Keeps every flow except those whose upper endpoint port is 81.
	/// </summary>
	private sealed class PortFilter : IFrameFilter
	{
		public bool MatchesEndpoint(Connection flowKey)
		{
			return flowKey.GetUpperEndpoint().Port != 81;
		}

		public bool HasGroups()
		{
			return false;
		}
	}

	[Fact]
	public void APipelineEndsAfterTheLastFrameItsFilterKeeps()
	{
		var frames = Captures.TcpSession("10.0.0.1", 50000, "10.0.0.2", 80, Captures.Text("a"));
		frames.AddRange(Captures.TcpSession("10.0.0.1", 50001, "10.0.0.2", 81, Captures.Text("b")));
		frames.AddRange(Captures.TcpSession("10.0.0.1", 50002, "10.0.0.2", 80, Captures.Text("c")));
		// The middle session on port 81 is the only one the filter rejects.
		using (var filtered = new PacketPipeline(CaptureFile2.OpenFile(Captures.WritePcap("filtered.pcap", frames), 0, null), new PortFilter()))
		{
			// Read on a worker task with a 30-second limit, so a pipeline that never ends fails
			// the test instead of hanging it.
			Task<int> read = Task.Run(() =>
			{
				int count = 0;
				while (filtered.ReadNextInOrder() != null)
				{
					count++;
				}
				return count;
			});

			Assert.True(read.Wait(TimeSpan.FromSeconds(30)));
			// Two kept sessions of 5 frames each; the trailing session on port 80 must be read
			// too.
			Assert.Equal(10, read.Result);
		}
	}
}
