/*
 * Lets the user type, paste, load or drop text describing network connections and parses it line
 * by line into a set of connections, which is listed below the text. Every edit of the text box
 * reparses the whole text, while loading a file replaces the text and parses it once. Regular
 * expressions recognize several line formats, and a line's protocol can come from the line itself
 * or from a later line. After OK, the caller reads the result through GetConnections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public sealed class EndpointListForm : Form
{
	/// <summary>
	/// Placeholder shown in gray; its example lines parse like any other input, so the list starts
	/// filled with them.
	/// </summary>
	private readonly string defaultText = "# Example" + Environment.NewLine
		+ "192.168.1.102 1234 -> 50.62.89.238 80" + Environment.NewLine
		+ Environment.NewLine
		+ "# Pattern to parse:" + Environment.NewLine
		+ "# <src address> <src port> (->|<->) <dst address> <dst port>" + Environment.NewLine
		+ "192.168.1.120   1234  ->  50.62.89.238  80" + Environment.NewLine
		+ "192.168.1.120\t1234 <-> 50.62.89.238\t80" + Environment.NewLine
		+ "# Address:Port -> Address:Port" + Environment.NewLine
		+ "159.220.2.50:80 -> 12.168.4.3:1124" + Environment.NewLine
		+ "# Tab seperated columns:" + Environment.NewLine
		+ "# Timestamp, Interval Code, Source Address, Sorce Port, Dest Address, Dest Port, Protocol (1=HTTP, 6=TCP, 17=UDP), Connection Status (1=Established, 3=Failed, ...), ...";

	/// <summary>
	/// Rebuilt from scratch on every parse; duplicates collapse through the set's equality.
	/// </summary>
	private HashSet<Connection> Connections;

	private IContainer components;

	private TextBox txtInput;

	private ListView lvwConnections;

	private Button btnOK;

	private ColumnHeader SrcAddr;

	private ColumnHeader SrcPort;

	private ColumnHeader DstAddr;

	private ColumnHeader DstPort;

	private ColumnHeader TransProto;

	private Button btnCancel;

	private SplitContainer splitContainer;

	private OpenFileDialog dlgFileOpen;

	private Button btnSrcFile;

	public EndpointListForm()
	{
		InitializeComponent();
		Connections = new HashSet<Connection>();
		txtInput.Text = defaultText;
		// Setting the text raises TextChanged, and that parse turns the text black, so the gray is
		// applied afterwards.
		txtInput.ForeColor = Color.Gray;
	}

	public HashSet<Connection> GetConnections()
	{
		return Connections;
	}

	/// <summary>
	/// TextChanged handler: parses the current text box contents without changing them.
	/// </summary>
	private void parseInput(object sender, EventArgs e)
	{
		StringReader stringReader = new StringReader(txtInput.Text);
		try
		{
			parseInput(stringReader, false);
		}
		finally
		{
			stringReader.Dispose();
		}
	}

	/// <summary>
	/// The file is opened before parsing; if opening fails, a message is shown and the connections
	/// and list stay as they were.
	/// </summary>
	private void parseInput(string filePath, bool loadFileIntoText)
	{
		StreamReader streamReader;
		try
		{
			streamReader = new StreamReader(filePath);
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			// A folder or a file that cannot be read is refused with a message, as the main window does.
			MessageBox.Show(this, ex.Message, filePath, MessageBoxButtons.OK, MessageBoxIcon.Error);
			return;
		}
		try
		{
			parseInput(streamReader, loadFileIntoText);
		}
		finally
		{
			streamReader.Dispose();
		}
	}

	private void parseInput(TextReader reader, bool loadFileIntoText)
	{
		Cursor = Cursors.WaitCursor;
		if (txtInput.ForeColor != Color.Black)
		{
			txtInput.ForeColor = Color.Black;
		}
		if (loadFileIntoText)
		{
			// Unhooked so that clearing the box and later filling it with the file text start no
			// nested parses; the handler is hooked again at the end.
			txtInput.TextChanged -= parseInput;
			txtInput.Clear();
			// Lets the cleared box repaint before a long file is read.
			Application.DoEvents();
		}
		List<Connection> list = new List<Connection>();
		Connections.Clear();
		string text;
		// Kept across lines so a later line without endpoints can still give the last connection
		// its protocol.
		Connection connection = null;
		StringBuilder stringBuilder = new StringBuilder();
		while ((text = reader.ReadLine()) != null)
		{
			if (loadFileIntoText)
			{
				stringBuilder.AppendLine(text);
			}
			IPEndPoint source = null;
			IPEndPoint destination = null;
			Connection.TransportProtocol transportProto = Connection.TransportProtocol.None;
			List<Regex> patterns = new List<Regex>();
			patterns.Add(new Regex("(?<ip1>\\d+\\.\\d+\\.\\d+\\.\\d+):(?<port1>\\d+) *(?<dir>->|<->) *(?<ip2>\\d+\\.\\d+\\.\\d+\\.\\d+):(?<port2>\\d+)"));
			patterns.Add(new Regex("(?<ip1>\\d+\\.\\d+\\.\\d+\\.\\d+) +(?<port1>\\d+) *(?<dir>->|<->) *(?<ip2>\\d+\\.\\d+\\.\\d+\\.\\d+) +(?<port2>\\d+)"));
			patterns.Add(new Regex("(?<ip1>\\d+\\.\\d+.\\d+.\\d+)[ :]+(?<port1>\\d+).*(?<dir>->|<->)? *(?<ip2>\\d+\\.\\d+.\\d+.\\d+)[ :]+(?<port2>\\d+).*"));
			patterns.Add(new Regex("^(?:Src-Addr|SrcAdd|CliAddr): *(?<ip1>\\d+\\.\\d+.\\d+.\\d+)[ :,;]+(?:Src-?Port|CliPort): *(?<port1>\\d+).*(?:Dst-Addr|DstAdd|SerAddr): *(?<ip2>\\d+\\.\\d+\\.\\d+\\.\\d+)[ :,;]+(?:Dst-?Port|SerPort): *(?<port2>\\d+)"));
			patterns.Add(new Regex("(?:Src-Addr|SrcAdd|CliAddr): *\\b(?<ip1>(\\d+\\.\\d+\\.\\d+\\.\\d+|-))\\b.*(?:Src-?Port|CliPort): *(?<port1>\\d+).*(?:Dst-Addr|DstAdd|SerAddr): *\\b(?<ip2>(\\d+\\.\\d+\\.\\d+\\.\\d+|-))\\b.*(?:Dst-?Port|SerPort): *(?<port2>\\d+)"));
			patterns.Add(new Regex(";b[0-9a-z]{3}[;]+(?<ip1>\\d+\\.\\d+.\\d+.\\d+) *; *(?<port1>\\d+) *; *(?<ip2>\\d+\\.\\d+.\\d+.\\d+|B|AN) *; *(?<port2>\\d+) *;"));
			patterns.Add(new Regex("(?<ip1>\\d+\\.\\d+\\.\\d+\\.\\d+)\\t(?<port1>\\d+)\\t(?<ip2>\\d+\\.\\d+\\.\\d+\\.\\d+)\\t(?<port2>\\d+)"));
			foreach (Regex pattern in patterns)
			{
				if (!pattern.IsMatch(text))
				{
					continue;
				}
				foreach (Match match in pattern.Matches(text))
				{
					IPAddress address;
					ushort port;
					// Address and port must both parse; a port above 65535 fails the ushort parse,
					// and the pair is ignored.
					if (System.Net.IPAddress.TryParse(match.Groups["ip1"].Value, out address) && ushort.TryParse(match.Groups["port1"].Value, out port))
					{
						if (source == null)
						{
							source = new IPEndPoint(address, port);
						}
						else if (destination == null)
						{
							destination = new IPEndPoint(address, port);
						}
					}
					if (System.Net.IPAddress.TryParse(match.Groups["ip2"].Value, out address) && ushort.TryParse(match.Groups["port2"].Value, out port))
					{
						if (source == null)
						{
							source = new IPEndPoint(address, port);
						}
						else if (destination == null)
						{
							destination = new IPEndPoint(address, port);
						}
					}
					if (match.Groups["Protocol: 6"].Value.Equals("Protocol: 6", StringComparison.InvariantCultureIgnoreCase) || match.Groups["Protocol: 6"].Value.Equals("ecp_pprtocol=tcp", StringComparison.InvariantCultureIgnoreCase))
					{
						transportProto = Connection.TransportProtocol.TCP;
					}
					else if (match.Groups["ecp_pprtocol=udp"].Value.Equals("ecp_pprtocol=udp", StringComparison.InvariantCultureIgnoreCase) || match.Groups["ecp_pprtocol=udp"].Value.Equals("Protocol: 17", StringComparison.InvariantCultureIgnoreCase))
					{
						transportProto = Connection.TransportProtocol.UDP;
					}
				}
				if (source != null && destination != null)
				{
					break;
				}
			}
			// When the match groups give no protocol, the word tcp or udp anywhere in the line, in
			// any case, decides it, with tcp checked first.
			Regex regexTcp = new Regex("tcp", RegexOptions.IgnoreCase);
			Regex regexUdp = new Regex("udp", RegexOptions.IgnoreCase);
			if (source != null && destination != null)
			{
				if (transportProto == Connection.TransportProtocol.None)
				{
					if (regexTcp.IsMatch(text))
					{
						transportProto = Connection.TransportProtocol.TCP;
					}
					else if (regexUdp.IsMatch(text))
					{
						transportProto = Connection.TransportProtocol.UDP;
					}
				}
				connection = new Connection(source, destination, transportProto);
				list.Add(connection);
			}
			else if (source == null && destination == null && connection != null && connection.GetProtocol() == Connection.TransportProtocol.None)
			{
				if (regexTcp.IsMatch(text))
				{
					// The connection object is already in the list, so the change reaches the
					// final set.
					connection.TrySetProtocol(Connection.TransportProtocol.TCP);
				}
				else if (regexUdp.IsMatch(text))
				{
					connection.TrySetProtocol(Connection.TransportProtocol.UDP);
				}
			}
		}
		reader.Close();
		// Merging through Contains drops lines that describe a connection already listed.
		foreach (Connection parsed in list)
		{
			if (!Connections.Contains(parsed))
			{
				Connections.Add(parsed);
			}
		}
		list.Clear();
		if (loadFileIntoText)
		{
			txtInput.Text = stringBuilder.ToString();
			txtInput.TextChanged += parseInput;
		}
		lvwConnections.Items.Clear();
		if (Connections.Count > 0)
		{
			foreach (Connection listed in Connections)
			{
				// Each row shows the connection's lower endpoint, then its upper endpoint and
				// protocol.
				ListViewItem listViewItem = lvwConnections.Items.Add(listed.GetLowerEndpoint().Address.ToString());
				listViewItem.SubItems.Add(listed.GetLowerEndpoint().Port.ToString());
				listViewItem.SubItems.Add(listed.GetUpperEndpoint().Address.ToString());
				listViewItem.SubItems.Add(listed.GetUpperEndpoint().Port.ToString());
				listViewItem.SubItems.Add(listed.GetProtocol().ToString());
			}
		}
		Cursor = Cursors.Default;
	}

	private void btnOK_Click(object sender, EventArgs e)
	{
		base.DialogResult = DialogResult.OK;
		Close();
	}

	private void btnCancel_Click(object sender, EventArgs e)
	{
		base.DialogResult = DialogResult.Cancel;
		Close();
	}

	private void txtInput_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Control && e.KeyCode == Keys.A)
		{
			txtInput.SelectAll();
		}
	}

	/// <summary>
	/// A loaded file replaces the text box contents.
	/// </summary>
	private void btnSrcFile_Click(object sender, EventArgs e)
	{
		if (dlgFileOpen.ShowDialog(this) == DialogResult.OK)
		{
			parseInput(dlgFileOpen.FileName, true);
		}
	}

	/// <summary>
	/// Restores the cursor in case a parse left the wait cursor on.
	/// </summary>
	private void EndpointListForm_FormClosing(object sender, FormClosingEventArgs e)
	{
		Cursor = Cursors.Default;
	}

	private void EndpointListForm_DragDrop(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(DataFormats.FileDrop))
		{
			// Only the first dropped file is parsed.
			string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
			if (files != null && files.Length > 0)
			{
				parseInput(files[0], true);
			}
		}
	}

	private void EndpointListForm_DragEnter(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(DataFormats.FileDrop))
		{
			// Only file drops are accepted, as copies.
			e.Effect = DragDropEffects.Copy;
		}
		else
		{
			e.Effect = DragDropEffects.None;
		}
	}

	private void txtInput_Enter(object sender, EventArgs e)
	{
		// Clears the placeholder on first focus; that raises a parse of the empty text, which
		// empties the list.
		if (txtInput.Text == defaultText)
		{
			txtInput.Clear();
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Builds the controls: the text box fills the upper pane and the list the lower one. The box's
	/// initial text is set before TextChanged is hooked, so no parse runs here.
	/// </summary>
	private void InitializeComponent()
	{
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EndpointListForm));
		this.txtInput = new TextBox();
		this.lvwConnections = new ListView();
		this.SrcAddr = new ColumnHeader();
		this.SrcPort = new ColumnHeader();
		this.DstAddr = new ColumnHeader();
		this.DstPort = new ColumnHeader();
		this.TransProto = new ColumnHeader();
		this.btnOK = new Button();
		this.btnCancel = new Button();
		this.splitContainer = new SplitContainer();
		this.dlgFileOpen = new OpenFileDialog();
		this.btnSrcFile = new Button();
		((System.ComponentModel.ISupportInitialize)(this.splitContainer)).BeginInit();
		this.splitContainer.Panel1.SuspendLayout();
		this.splitContainer.Panel2.SuspendLayout();
		this.splitContainer.SuspendLayout();
		this.SuspendLayout();
		this.txtInput.AcceptsReturn = true;
		this.txtInput.AcceptsTab = true;
		this.txtInput.Dock = DockStyle.Fill;
		this.txtInput.Location = new Point(0, 0);
		this.txtInput.MaxLength = 1000000;
		this.txtInput.Multiline = true;
		this.txtInput.Name = "txtInput";
		this.txtInput.ScrollBars = ScrollBars.Both;
		this.txtInput.Size = new Size(533, 174);
		this.txtInput.TabIndex = 0;
		this.txtInput.Text = "#.";
		this.txtInput.WordWrap = false;
		this.txtInput.TextChanged += new EventHandler(parseInput);
		this.txtInput.Enter += new EventHandler(txtInput_Enter);
		this.txtInput.KeyDown += new KeyEventHandler(txtInput_KeyDown);
		this.lvwConnections.Columns.AddRange(new ColumnHeader[5]
		{
			this.SrcAddr,
			this.SrcPort,
			this.DstAddr,
			this.DstPort,
			this.TransProto
		});
		this.lvwConnections.Dock = DockStyle.Fill;
		this.lvwConnections.FullRowSelect = true;
		this.lvwConnections.HeaderStyle = ColumnHeaderStyle.Nonclickable;
		this.lvwConnections.Location = new Point(0, 0);
		this.lvwConnections.MultiSelect = false;
		this.lvwConnections.Name = "lvwConnections";
		this.lvwConnections.ShowGroups = false;
		this.lvwConnections.Size = new Size(533, 170);
		this.lvwConnections.TabIndex = 2;
		this.lvwConnections.UseCompatibleStateImageBehavior = false;
		this.lvwConnections.View = View.Details;
		this.SrcAddr.Text = "Src Address";
		this.SrcAddr.Width = 100;
		this.SrcPort.Text = "Src Port";
		this.SrcPort.Width = 100;
		this.DstAddr.Text = "Dst Address";
		this.DstAddr.Width = 100;
		this.DstPort.Text = "Dst Port";
		this.DstPort.Width = 100;
		this.TransProto.Text = "Transport proto";
		this.TransProto.Width = 100;
		this.btnOK.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
		this.btnOK.Location = new Point(389, 366);
		this.btnOK.Name = "btnOK";
		this.btnOK.Size = new Size(75, 23);
		this.btnOK.TabIndex = 3;
		this.btnOK.Text = "OK";
		this.btnOK.UseVisualStyleBackColor = true;
		this.btnOK.Click += new EventHandler(btnOK_Click);
		this.btnCancel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
		this.btnCancel.Location = new Point(470, 366);
		this.btnCancel.Name = "btnCancel";
		this.btnCancel.Size = new Size(75, 23);
		this.btnCancel.TabIndex = 4;
		this.btnCancel.Text = "Cancel";
		this.btnCancel.UseVisualStyleBackColor = true;
		this.btnCancel.Click += new EventHandler(btnCancel_Click);
		this.splitContainer.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
		this.splitContainer.Location = new Point(12, 12);
		this.splitContainer.Name = "splitContainer";
		this.splitContainer.Orientation = Orientation.Horizontal;
		this.splitContainer.Panel1.Controls.Add(this.txtInput);
		this.splitContainer.Panel2.Controls.Add(this.lvwConnections);
		this.splitContainer.Size = new Size(533, 348);
		this.splitContainer.SplitterDistance = 174;
		this.splitContainer.TabIndex = 5;
		this.dlgFileOpen.FileName = "openFileDialog1";
		this.btnSrcFile.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
		this.btnSrcFile.Location = new Point(13, 366);
		this.btnSrcFile.Name = "btnSrcFile";
		this.btnSrcFile.Size = new Size(94, 23);
		this.btnSrcFile.TabIndex = 6;
		this.btnSrcFile.Text = "Load file...";
		this.btnSrcFile.UseVisualStyleBackColor = true;
		this.btnSrcFile.Click += new EventHandler(btnSrcFile_Click);
		base.AllowDrop = true;
		base.AutoScaleDimensions = new SizeF(6f, 13f);
		base.AutoScaleMode = AutoScaleMode.Font;
		base.ClientSize = new Size(557, 401);
		base.Controls.Add(this.btnSrcFile);
		base.Controls.Add(this.splitContainer);
		base.Controls.Add(this.btnCancel);
		base.Controls.Add(this.btnOK);
		base.Icon = ((Icon)resources.GetObject("$this.Icon"));
		base.Name = "New";
		this.Text = "New anonymization task";
		base.FormClosing += new FormClosingEventHandler(EndpointListForm_FormClosing);
		base.DragDrop += new DragEventHandler(EndpointListForm_DragDrop);
		base.DragEnter += new DragEventHandler(EndpointListForm_DragEnter);
		this.splitContainer.Panel1.ResumeLayout(false);
		this.splitContainer.Panel1.PerformLayout();
		this.splitContainer.Panel2.ResumeLayout(false);
		((System.ComponentModel.ISupportInitialize)(this.splitContainer)).EndInit();
		this.splitContainer.ResumeLayout(false);
		this.ResumeLayout(false);
	}
}
