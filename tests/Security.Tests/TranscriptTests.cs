/*
 * Checks the transcript window for one HTTP flow: its text shows the request before the response
 * and omits the other flow, the source MAC label shows the frame's address, and the picture box is
 * given a capture that opens in a second window with just that flow.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class TranscriptTests
{
	private static ConnectionFlow OpenFlow(MainForm form, string name)
	{
		var frames = Captures.TcpSession("10.0.0.1", 50000, "10.0.0.2", 80, Captures.Text("GET /page HTTP/1.1\r\n\r\n"), Captures.Text("HTTP/1.1 200 OK\r\n\r\nbody"));
		// A second port-80 flow to another server, which the transcript must not include.
		frames.AddRange(Captures.TcpSession("10.0.0.1", 50001, "10.0.0.3", 80, Captures.Text("GET /other HTTP/1.1\r\n\r\n")));
		Captures.Wait(form.OpenCaptures(new[] { Captures.WritePcap(name, frames) }));
		return MainFormTests.Table(form, "flowGrid").Rows.Cast<DataRow>().Select(row => (ConnectionFlow)row["Flow"]).Single(flow => flow.GetEndpoints().GetUpperEndpoint().Port == 80 && flow.GetEndpoints().GetUpperEndpoint().Address.ToString() == "10.0.0.2");
	}

	private static T Control<T>(Form form, string name) where T : Control
	{
		return (T)form.Controls.Find(name, true)[0];
	}

	[Fact]
	public void TheTranscriptShowsTheRequestThenTheResponse()
	{
		using (MainForm main = MainFormTests.OpenWindow())
		using (var transcript = new TranscriptForm(OpenFlow(main, "transcript.pcap"), main))
		{
			transcript.Show();
			string text = Control<RichTextBox>(transcript, "txtPacketTranscript").Text;
			int request = text.IndexOf("GET /page HTTP/1.1");
			int response = text.IndexOf("HTTP/1.1 200 OK");
			// The text is passed as the failure message to show what was shown.
			Assert.True(request >= 0 && response > request, text);
			Assert.DoesNotContain("GET /other", text);
			// Frame's fixed source MAC, shown without separators.
			Assert.Equal("020000000001", Control<Label>(transcript, "lblSourceMACValue").Text);
		}
	}

	[Fact]
	public void TheFlowsCaptureIsHandedToThePictureAndOpensWithThatFlowAlone()
	{
		using (MainForm main = MainFormTests.OpenWindow())
		using (var transcript = new TranscriptForm(OpenFlow(main, "handover.pcap"), main))
		{
			transcript.Show();
			PictureBox picture = Control<PictureBox>(transcript, "picDragMe");
			DateTime limit = DateTime.Now.AddMinutes(1);
			// Pumps messages for up to a minute until the picture box's Tag is set.
			while (picture.Tag == null && DateTime.Now < limit)
			{
				Application.DoEvents();
			}
			var capture = Assert.IsAssignableFrom<CaptureFile2>(picture.Tag);

			using (MainForm second = MainFormTests.OpenWindow())
			{
				Captures.Wait(second.OpenCapture(capture, null));
				DataRow flow = MainFormTests.Table(second, "flowGrid").Rows.Cast<DataRow>().Single();
				// 3 handshake, 2 data and 1 FIN packet, and only this flow's.
				Assert.Equal(6, flow["Packets"]);
				Assert.Equal("10.0.0.2", ((ConnectionFlow)flow["Flow"]).GetEndpoints().GetUpperEndpoint().Address.ToString());
			}
		}
	}
}
