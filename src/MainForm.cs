/*
 * Lets the user open captures through the menu, by drag and drop or through callers, then analyses
 * each batch opened together on a background task behind a progress window and lists the resulting
 * flows and hosts in two grids. Later batches add to the same tables: a host already listed is
 * merged by its address text, and every flow's timeline is redrawn against the widened overall
 * time span. A load filter built from a connection list applies only to batches opened afterwards.
 * Captures saved through Export are recorded so that closing the window deletes only the other
 * temporary files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ProtocolIdentification;
using ProtocolIdentification.AttributeMeters;

/// <summary>
/// Main window: opens captures, analyses the ones opened together with a progress window, and lists
/// their flows and hosts.
/// </summary>
public sealed class MainForm : Form
{
	private IContainer components;
	private MenuStrip menuStrip;
	private ToolStripMenuItem fileMenu;
	private ToolStripMenuItem openMenuItem;
	private ToolStripMenuItem connectionsMenuItem;
	private TabControl tabControl;
	private TabPage flowsPage;
	private TabPage hostsPage;
	private DataGridView flowGrid;
	private DataGridView hostGrid;
	private ContextMenuStrip flowMenu;
	private ToolStripMenuItem exportMenuItem;
	private StatusStrip statusStrip;
	private ToolStripStatusLabel statusLabel;
	private OpenFileDialog dlgOpen;
	private SaveFileDialog dlgExport;

	private readonly DataTable flowTable;
	private readonly DataTable hostTable;
	/// <summary>
	/// Merged profiles across all batches, keyed by address text; ShowResults merges each new
	/// profile into the entry with the same key.
	/// </summary>
	private readonly Dictionary<string, HostProfile> hosts;
	private readonly ICollection<ProtocolModel> protocolModels;
	private readonly List<IAttributeMeter> meters;
	// Captures the user saved through Export...; they stay when the temporary files are deleted.
	private static readonly HashSet<string> exportedFiles = new HashSet<string>();
	private readonly Dictionary<string, int> meterWeights;
	private IFrameFilter loadFilter;
	private int captureCount;
	/// <summary>
	/// The extremes make the first batch's earliest start and latest end always replace these
	/// bounds.
	/// </summary>
	private DateTime timeStart = DateTime.MaxValue;
	private DateTime timeEnd = DateTime.MinValue;

	public MainForm()
	{
		InitializeComponent();
		protocolModels = ProtocolModel.LoadModels(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProtocolModels.txt"));
		meters = MeterSet.Create();
		// Every meter starts with weight 1, keyed by its attribute name; two meters with the same
		// name would make ToDictionary throw.
		meterWeights = meters.ToDictionary(meter => meter.AttributeName, meter => 1);
		// This is the filter SetLoadFilter builds for an empty list, so all connections load until
		// a list is set.
		loadFilter = new GroupFilter(true);
		hosts = new Dictionary<string, HostProfile>();

		flowTable = new DataTable();
		flowTable.Columns.Add("Flow", typeof(ConnectionFlow));
		flowTable.Columns.Add("Start", typeof(DateTime));
		flowTable.Columns.Add("Duration", typeof(TimeSpan));
		flowTable.Columns.Add("Packets", typeof(int));
		flowTable.Columns.Add("Payload bytes", typeof(long));
		flowTable.Columns.Add("State", typeof(string));
		flowTable.Columns.Add("Timeline", typeof(Bitmap));
		flowGrid.DataSource = flowTable;

		hostTable = new DataTable();
		hostTable.Columns.Add("Address", typeof(string));
		// The key on Address lets ShowResults find a host's existing row with Rows.Find.
		hostTable.PrimaryKey = new[] { hostTable.Columns[0] };
		hostTable.Columns.Add("Label", typeof(string));
		hostTable.Columns.Add("TCP ports", typeof(string));
		hostTable.Columns.Add("UDP ports", typeof(string));
		hostTable.Columns.Add("Hop limits", typeof(string));
		hostTable.Columns.Add("Window sizes", typeof(string));
		hostTable.Columns.Add("First seen", typeof(DateTime));
		hostTable.Columns.Add("Last seen", typeof(DateTime));
		hostTable.Columns.Add("Bytes sent", typeof(long));
		hostTable.Columns.Add("Bytes received", typeof(long));
		hostGrid.DataSource = hostTable;
	}

	/// <summary>
	/// Opens the given files or URLs and analyses the captures among them together. A file that is
	/// not a capture is refused with a message. The task ends when the results are listed.
	/// </summary>
	public Task OpenCaptures(IEnumerable<string> paths)
	{
		var captures = new List<CaptureFile2>();
		foreach (string path in paths)
		{
			try
			{
				// The counter advances even when opening throws, so capture numbers can skip but
				// never repeat.
				captures.Add(CaptureFile2.OpenFile(path, captureCount++, ShowStatus));
			}
			catch (Exception ex)
			{
				// A failing path is reported and left out; the captures that did open are still
				// analysed together.
				MessageBox.Show(this, ex.Message, path, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		return Analyse(captures);
	}

	/// <summary>
	/// Opens the given capture, or when it is null the given path or URL.
	/// </summary>
	public Task OpenCapture(CaptureFile2 file, string path)
	{
		if (file != null)
		{
			return Analyse(new List<CaptureFile2> { file });
		}
		// With neither a capture nor a path there is nothing to open, so a finished task is
		// returned.
		return path == null ? Task.CompletedTask : OpenCaptures(new[] { path });
	}

	/// <summary>
	/// The captures that the flow's packets lie in.
	/// </summary>
	public ICollection<CaptureFile2> GetFlowCaptures(ConnectionFlow flow)
	{
		return flow.GetSegments().Keys;
	}

	/// <summary>
	/// Writes the flow to a new temporary capture. Reports each of the given captures as it is read,
	/// when reportCaptures is set, and last the new capture.
	/// </summary>
	public void ExportFlowCapture(ConnectionFlow flow, Action<Tuple<CaptureFile2>> report, ICollection<CaptureFile2> captures, bool reportCaptures)
	{
		if (reportCaptures)
		{
			foreach (CaptureFile2 capture in captures)
			{
				report(Tuple.Create(capture));
			}
		}
		// The new capture is reported last, after the captures it was read from.
		report(Tuple.Create(CaptureFile2.MergeFlows(new[] { flow }, null, () => IsDisposed)));
	}

	/// <summary>
	/// Writes the given flows to a new capture at the path, and shows the path written.
	/// </summary>
	public CaptureFile2 ExportFlows(ICollection<ConnectionFlow> flows, string path)
	{
		CaptureFile2 capture = CaptureFile2.MergeFlows(flows, path, null);
		// Full paths are stored because MainForm_FormClosed compares against Path.GetFullPath, and
		// this entry keeps the file from being deleted.
		exportedFiles.Add(capture.GetFileInfo().FullName);
		ShowStatus(capture.GetFileInfo().FullName);
		return capture;
	}

	/// <summary>
	/// Only the connections listed are loaded from captures opened afterwards; an empty list loads
	/// all of them.
	/// </summary>
	internal void SetLoadFilter(ICollection<Connection> connections)
	{
		// With connections, the default result is false and one group lists them with result true;
		// with none, the default is true and there are no groups.
		var filter = new GroupFilter(connections.Count == 0);
		if (connections.Count > 0)
		{
			filter.AddGroup(new SortedItemGroup<Connection>(true)).AddItems(connections);
		}
		// Batches already running keep their filter, since Analyse hands the current one to each
		// CaptureSet when it is built.
		loadFilter = filter;
	}

	private Task Analyse(List<CaptureFile2> captures)
	{
		// An empty batch shows no progress window and starts no task.
		if (captures.Count == 0)
		{
			return Task.CompletedTask;
		}
		var progress = new AnalysisProgressForm();
		progress.Show(this);
		var captureSet = new CaptureSet(captures, loadFilter);
		// RunAnalysis runs on a pool thread; Invoke waits for ShowResults on the UI thread, so the
		// task ends only once the rows are listed, and the bound tables are changed only on the UI
		// thread.
		return Task.Factory.StartNew(() =>
		{
			IEnumerable<HostProfile> hostProfiles;
			List<ConnectionFlow> flows = progress.RunAnalysis(captureSet, protocolModels, meters, true, true, meterWeights, out hostProfiles, true);
			Invoke((Action)(() => ShowResults(captureSet, flows, hostProfiles)));
		});
	}

	private void ShowResults(CaptureSet captureSet, List<ConnectionFlow> flows, IEnumerable<HostProfile> hostProfiles)
	{
		if (captureSet.EarliestStart() < timeStart)
		{
			timeStart = captureSet.EarliestStart();
		}
		if (captureSet.LatestEnd() > timeEnd)
		{
			timeEnd = captureSet.LatestEnd();
		}
		foreach (ConnectionFlow flow in flows)
		{
			// The Timeline column stays empty here and is filled by the loop below.
			flowTable.Rows.Add(flow, flow.GetFirstSeen(), flow.GetDuration(), flow.GetPacketCount(), flow.GetByteCount(), flow.GetFlowState().ToString());
		}
		// The time span may have grown, so every flow's timeline is drawn again.
		var timeline = new TimelineBitmap(timeStart, timeEnd, flowTable.Rows.Count);
		foreach (DataRow row in flowTable.Rows)
		{
			row["Timeline"] = timeline.DrawSession((ConnectionFlow)row["Flow"]);
		}
		foreach (HostProfile host in hostProfiles)
		{
			HostProfile known;
			// A host from an earlier batch absorbs the new profile, and its row is rewritten from
			// the merged totals.
			if (hosts.TryGetValue(host.GetAddressText(), out known))
			{
				known.Merge(host);
			}
			else
			{
				known = host;
				hosts.Add(host.GetAddressText(), host);
			}
			// A new host's row is first added with only its address, then every column is
			// overwritten from the profile.
			DataRow row = hostTable.Rows.Find(known.GetAddressText()) ?? hostTable.Rows.Add(known.GetAddressText());
			row.ItemArray = new object[] { known.GetAddressText(), known.GetLabel(),
				known.FormatPorts(Connection.TransportProtocol.TCP, true), known.FormatPorts(Connection.TransportProtocol.UDP, true),
				known.FormatHopLimits(), known.FormatWindowSizes(), known.GetFirstSeen(), known.GetLastSeen(),
				known.GetOutboundBytes(), known.GetInboundBytes() };
		}
		flowGrid.AutoResizeColumns();
		hostGrid.AutoResizeColumns();
	}

	private void ShowStatus(string text)
	{
		// Opening callbacks may come from another thread; BeginInvoke posts the update without
		// waiting for the UI thread.
		if (InvokeRequired)
		{
			BeginInvoke((Action<string>)ShowStatus, text);
		}
		else
		{
			statusLabel.Text = text;
		}
	}

	private void OpenMenuItem_Click(object sender, EventArgs e)
	{
		if (dlgOpen.ShowDialog(this) == DialogResult.OK)
		{
			OpenCaptures(dlgOpen.FileNames);
		}
	}

	private void ConnectionsMenuItem_Click(object sender, EventArgs e)
	{
		using (var form = new EndpointListForm())
		{
			if (form.ShowDialog(this) == DialogResult.OK)
			{
				SetLoadFilter(form.GetConnections());
			}
		}
	}

	private void ExportMenuItem_Click(object sender, EventArgs e)
	{
		DataGridView grid;
		BinaryHelpers.FindTagFromToolStripItem<DataGridView>((ToolStripItem)sender, out grid, flowGrid);
		var flows = new List<ConnectionFlow>();
		foreach (DataGridViewRow row in grid.SelectedRows)
		{
			flows.Add(FlowAt(row.Index));
		}
		if (flows.Count > 0 && dlgExport.ShowDialog(this) == DialogResult.OK)
		{
			ExportFlows(flows, dlgExport.FileName);
		}
	}

	private ConnectionFlow FlowAt(int rowIndex)
	{
		// The grid's row index follows its displayed order, which can differ from the table's, so
		// the flow is read through the row's bound item.
		return (ConnectionFlow)((DataRowView)flowGrid.Rows[rowIndex].DataBoundItem).Row["Flow"];
	}

	private void FlowGrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
	{
		// Double-clicking a column header gives row index -1.
		if (e.RowIndex >= 0)
		{
			new TranscriptForm(FlowAt(e.RowIndex), this).Show(this);
		}
	}

	private void MainForm_DragEnter(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Text))
		{
			e.Effect = DragDropEffects.Copy;
		}
		else
		{
			e.Effect = DragDropEffects.None;
		}
	}

	private void MainForm_DragDrop(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(DataFormats.FileDrop))
		{
			OpenCaptures((string[])e.Data.GetData(DataFormats.FileDrop));
		}
		else if (e.Data.GetDataPresent(DataFormats.Text))
		{
			// Dropped text counts as one path or URL, trimmed of surrounding whitespace.
			OpenCaptures(new[] { ((string)e.Data.GetData(DataFormats.Text)).Trim() });
		}
	}

	private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
	{
		// Exported captures are kept; a file that cannot be deleted is skipped so closing still
		// finishes.
		foreach (string file in CaptureFile2.TempFiles.Where(file => !exportedFiles.Contains(Path.GetFullPath(file))))
		{
			try
			{
				File.Delete(file);
			}
			catch (Exception) { }
		}
	}

	protected override void Dispose(bool disposing)
	{
		// components holds only what was created with it, such as the context menu.
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.components = new Container();
		this.menuStrip = new MenuStrip();
		this.fileMenu = new ToolStripMenuItem();
		this.openMenuItem = new ToolStripMenuItem();
		this.connectionsMenuItem = new ToolStripMenuItem();
		this.tabControl = new TabControl();
		this.flowsPage = new TabPage();
		this.hostsPage = new TabPage();
		this.flowGrid = new DataGridView();
		this.hostGrid = new DataGridView();
		this.flowMenu = new ContextMenuStrip(this.components);
		this.exportMenuItem = new ToolStripMenuItem();
		this.statusStrip = new StatusStrip();
		this.statusLabel = new ToolStripStatusLabel();
		this.dlgOpen = new OpenFileDialog();
		this.dlgExport = new SaveFileDialog();
		((ISupportInitialize)(this.flowGrid)).BeginInit();
		((ISupportInitialize)(this.hostGrid)).BeginInit();
		this.menuStrip.SuspendLayout();
		this.tabControl.SuspendLayout();
		this.SuspendLayout();
		this.menuStrip.Items.Add(this.fileMenu);
		this.menuStrip.Name = "menuStrip";
		this.fileMenu.DropDownItems.AddRange(new ToolStripItem[] { this.openMenuItem, this.connectionsMenuItem });
		this.fileMenu.Name = "fileMenu";
		this.fileMenu.Text = "&File";
		this.openMenuItem.Name = "openMenuItem";
		this.openMenuItem.ShortcutKeys = Keys.Control | Keys.O;
		this.openMenuItem.Text = "&Open...";
		this.openMenuItem.Click += new EventHandler(this.OpenMenuItem_Click);
		this.connectionsMenuItem.Name = "connectionsMenuItem";
		this.connectionsMenuItem.Text = "&Connections from list...";
		this.connectionsMenuItem.Click += new EventHandler(this.ConnectionsMenuItem_Click);
		this.tabControl.Controls.Add(this.flowsPage);
		this.tabControl.Controls.Add(this.hostsPage);
		this.tabControl.Dock = DockStyle.Fill;
		this.tabControl.Name = "tabControl";
		this.flowsPage.Controls.Add(this.flowGrid);
		this.flowsPage.Name = "flowsPage";
		this.flowsPage.Text = "Flows";
		this.hostsPage.Controls.Add(this.hostGrid);
		this.hostsPage.Name = "hostsPage";
		this.hostsPage.Text = "Hosts";
		this.flowGrid.AllowUserToAddRows = false;
		this.flowGrid.ContextMenuStrip = this.flowMenu;
		this.flowGrid.Dock = DockStyle.Fill;
		this.flowGrid.Name = "flowGrid";
		this.flowGrid.ReadOnly = true;
		this.flowGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
		this.flowGrid.CellDoubleClick += new DataGridViewCellEventHandler(this.FlowGrid_CellDoubleClick);
		this.hostGrid.AllowUserToAddRows = false;
		this.hostGrid.Dock = DockStyle.Fill;
		this.hostGrid.Name = "hostGrid";
		this.hostGrid.ReadOnly = true;
		this.flowMenu.Items.Add(this.exportMenuItem);
		this.flowMenu.Name = "flowMenu";
		this.flowMenu.Tag = this.flowGrid;
		this.exportMenuItem.Name = "exportMenuItem";
		this.exportMenuItem.Text = "&Export...";
		this.exportMenuItem.Click += new EventHandler(this.ExportMenuItem_Click);
		this.statusStrip.Items.Add(this.statusLabel);
		this.statusStrip.Name = "statusStrip";
		this.statusLabel.Name = "statusLabel";
		this.dlgOpen.Multiselect = true;
		this.dlgOpen.Filter = "Captures|*.pcap;*.pcapng;*.cap;*.gz|All files|*.*";
		this.dlgExport.Filter = "Captures|*.pcap;*.pcapng|All files|*.*";
		this.AllowDrop = true;
		this.AutoScaleDimensions = new SizeF(6F, 13F);
		this.AutoScaleMode = AutoScaleMode.Font;
		this.ClientSize = new Size(900, 560);
		this.Controls.Add(this.tabControl);
		this.Controls.Add(this.statusStrip);
		this.Controls.Add(this.menuStrip);
		this.MainMenuStrip = this.menuStrip;
		this.Name = "MainForm";
		this.Text = "Security";
		this.DragDrop += new DragEventHandler(this.MainForm_DragDrop);
		this.DragEnter += new DragEventHandler(this.MainForm_DragEnter);
		this.FormClosed += new FormClosedEventHandler(this.MainForm_FormClosed);
		((ISupportInitialize)(this.flowGrid)).EndInit();
		((ISupportInitialize)(this.hostGrid)).EndInit();
		this.menuStrip.ResumeLayout(false);
		this.menuStrip.PerformLayout();
		this.tabControl.ResumeLayout(false);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
