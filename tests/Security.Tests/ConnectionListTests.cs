using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class ConnectionListTests
{
	private static Connection[] Parse(EndpointListForm form, string text)
	{
		((TextBox)form.Controls.Find("txtInput", true)[0]).Text = text;
		return form.GetConnections().ToArray();
	}

	[Fact]
	public void OnlyTheListedConnectionIsLoaded()
	{
		var frames = Captures.TcpSession("192.168.1.10", 50000, "93.184.216.34", 80, Captures.Text("GET / HTTP/1.1\r\n\r\n"), Captures.Text("HTTP/1.1 200 OK\r\n\r\n"));
		frames.AddRange(Captures.TcpSession("192.168.1.10", 50001, "93.184.216.34", 80, Captures.Text("GET /other HTTP/1.1\r\n\r\n")));
		// Same addresses and ports as the listed TCP connection but over UDP, so the filter has to
		// tell the protocols apart.
		frames.AddRange(Captures.UdpExchange("192.168.1.10", 50000, "93.184.216.34", 80, Captures.Text("udp"), Captures.Text("udp")));
		string path = Captures.WritePcap("listed.pcap", frames);
		using (MainForm main = MainFormTests.OpenWindow())
		using (var list = new EndpointListForm())
		{
			// The second pattern has no valid address and yields no connection.
			main.SetLoadFilter(Parse(list, "192.168.1.10 50000 -> 93.184.216.34 80 tcp\n192.168.1.x 1 -> 10.0.0.1 2\n"));
			Captures.Wait(main.OpenCaptures(new[] { path }));

			DataRow flow = MainFormTests.Table(main, "flowGrid").Rows.Cast<DataRow>().Single();
			Assert.StartsWith("192.168.1.10:50000 <--> 93.184.216.34:80 | TCP", flow["Flow"].ToString());
			// Handshake of three, two payloads and FIN.
			Assert.Equal(6, flow["Packets"]);
		}
	}

	[Fact]
	public void TheParserReadsEachPatternAndTheProtocolFromTheNextLine()
	{
		using (var list = new EndpointListForm())
		{
			// A line holding only a protocol sets it for the pattern above it; a pattern with no
			// protocol gets None, and the comment line gives nothing.
			Connection[] connections = Parse(list, "10.0.0.1   1234  <->  10.0.0.2  80\nudp\n10.0.0.3:53 -> 10.0.0.4:1124 TCP\n10.0.0.5\t99\t10.0.0.6\t100\n192.168.1.x 1 -> 10.0.0.7 2\n# comment\n");

			Assert.Equal(new[] { "10.0.0.1:1234 - 10.0.0.2:80 - UDP", "10.0.0.3:53 - 10.0.0.4:1124 - TCP", "10.0.0.5:99 - 10.0.0.6:100 - None" },
				connections.Select(connection => connection.ToString()).OrderBy(text => text));
			Assert.Equal(3, ((ListView)list.Controls.Find("lvwConnections", true)[0]).Items.Count);
		}
	}

	[Fact]
	public void AFolderDroppedOnTheListIsRefusedWithAMessage()
	{
		using (var list = new EndpointListForm())
		using (var timer = new Timer { Interval = 100 })
		{
			list.Show();
			Connection[] listed = list.GetConnections().ToArray();
			string shown = null;
			timer.Tick += (sender, e) =>
			{
				// The refusal message is modal and keeps OnDragDrop from returning, so the timer
				// records its caption and closes it.
				foreach (Form message in Application.OpenForms.Cast<Form>().Where(form => form != list).ToList())
				{
					shown = message.Text;
					message.Close();
				}
			};
			timer.Start();
			var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { Captures.Folder }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
			// OnDragDrop is protected and is reached through reflection.
			typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { drop });

			Assert.Equal(Captures.Folder, shown);
			Assert.Equal(listed, list.GetConnections());
		}
	}
}
