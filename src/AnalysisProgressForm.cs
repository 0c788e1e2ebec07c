using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading;

public sealed class AnalysisProgressForm : Form
{
	private readonly TimeSpan progUpdateRate = new TimeSpan(0, 0, 0, 0, 100);
	private CaptureSet CapLoad = null;
	private bool loaderStopped;
	private DateTime lastUpdate;
	private System.Windows.Forms.Timer aggreUpdateTimer;
	private IContainer components;
	private ProgressBar progressBar;
	private CheckBox cbx_downloadFile;
	private TextBox progLabel;
	private static bool DownloadFiles = true;

	internal AnalysisProgressForm()
	{
		this.CapLoad = null;

		InitializeForm();
		this.cbx_downloadFile.Checked = DownloadFiles;
		this.lastUpdate = DateTime.MinValue;
		this.aggreUpdateTimer = new System.Windows.Forms.Timer();
		this.aggreUpdateTimer.Tick += new EventHandler(UpdateTimer_Tick);
		this.aggreUpdateTimer.Interval = 200;
		this.aggreUpdateTimer.Start();
	}

	private void UpdateTimer_Tick(object sender, EventArgs e)
	{
		UpdateFormState(CapLoad);
	}

	/// <summary>
	/// Aggregate connections while displaying the progress in this form.
	/// </summary>
	public List<ConnectionFlow> RunAnalysis(CaptureSet capLoad,
		ICollection<ProtocolIdentification.ProtocolModel> protoModels,
		List<ProtocolIdentification.AttributeMeters.IAttributeMeter> meters, bool byDirection,
		bool forceUnprocessed, IDictionary<string, int> usePorts, out IEnumerable<HostProfile> frameMapping,
        bool WmxShowAllSummary)
	{
		this.CapLoad = capLoad;
		DateTime start = DateTime.Now;
		AppendLog(StringResources.Lookup(520811245));
		lock (capLoad)
		{
			foreach (CaptureFile2 f in capLoad.GetCaptures())
			{
				AppendLog(f.GetFileInfo().Name + StringResources.Lookup(520814337) + f.GetFileInfo().Length.ToString() + StringResources.Lookup(520811254));
			}
		}

		int datagramsCount = 0;
		SortedList<Connection, ConnectionFlow> dict = new SortedList<Connection, ConnectionFlow>();
		List<ConnectionFlow> conData = new List<ConnectionFlow>();

		int _mtu = 17;
		int _maxDatagramSize = 4000;
		int _timeout = 3000;
		using (var connectionAggregator = new QueueWorker(_mtu, _maxDatagramSize, _timeout, () => Thread.Sleep(50), protoModels, meters, byDirection, usePorts, WmxShowAllSummary))
		{
			foreach (ConnectionFlow conDat in connectionAggregator.aggregate(capLoad.SortedBulkerator))
			{
				datagramsCount += conDat.GetTotalBytes();
				if (conDat.GetByteCount() > 0 || forceUnprocessed)
				{
					if (!dict.ContainsKey(conDat.GetEndpoints()))
					{
						dict.Add(conDat.GetEndpoints(), conDat);
						conData.Add(conDat);
					}
					else
					{
						ConnectionFlow existing = dict[conDat.GetEndpoints()];
						DateTime end = existing.GetLastSeen();
						if (end.AddMinutes(10.0) < conDat.GetLastSeen())
						{
							dict[conDat.GetEndpoints()] = conDat;  // follow up communication on same ports/protocol 10 minutes later is considered a new seperate connection
							conData.Add(conDat);
						}
						else
							existing.MergeFrom(conDat);
					}
				}

				if (loaderStopped)
				{
					frameMapping = connectionAggregator.getFlowFrames();
					return conData;
				}
			}
			frameMapping = connectionAggregator.getFlowFrames();
		}
		aggreUpdateTimer.Stop();
		UpdateProgressBar(100);
		if (this.cbx_downloadFile.Checked && !loaderStopped)
		{
			try
			{
				this.Invoke(new MethodInvoker(Close));
			}
			catch (Exception) { }
		}
		else
		{
			long bytes;
			lock (capLoad)
			{
				bytes = capLoad.TotalSize();
			}
			DateTime end = DateTime.Now;
			TimeSpan duration = end.Subtract(start);
			lock (capLoad)
			{
				AppendLog(StringResources.Lookup(520811008) + duration.TotalSeconds.ToString() + StringResources.Lookup(520811029));
				AppendLog(StringResources.Lookup(520811052) + conData.Count);
				AppendLog(StringResources.Lookup(520811069) + datagramsCount + StringResources.Lookup(520814337) + (int)(datagramsCount / duration.TotalSeconds) + StringResources.Lookup(520811085));
				AppendLog(StringResources.Lookup(520811100) + capLoad.SortedBulkerator);
				AppendLog(StringResources.Lookup(520811109) + capLoad.Limit);
				AppendLog(StringResources.Lookup(520811404) + bytes + StringResources.Lookup(520814337) + (bytes / duration.TotalSeconds / 1024.0 / 1024.0).ToString(StringResources.Lookup(520811421)) +
					StringResources.Lookup(520811413) + (bytes * 8 / duration.TotalSeconds / 1024.0 / 1024.0).ToString(StringResources.Lookup(520811421)) + StringResources.Lookup(520811431));
				if (datagramsCount > 0)
					AppendLog(StringResources.Lookup(520811440) + bytes / datagramsCount);
				foreach (CaptureFile2 info in capLoad.GetCaptures())
				{
					foreach (KeyValuePair<long, long> tcp in info.GetOffsets())
					{
						AppendLog(StringResources.Lookup(520811484) + info.GetFileInfo().Name + StringResources.Lookup(520809297) +
							tcp.Key + StringResources.Lookup(520811515) + tcp.Value + StringResources.Lookup(520811505) + (tcp.Key + tcp.Value) + StringResources.Lookup(520809450));
					}
				}
			}
		}
		return conData;
	}

	private void UpdateFormState(CaptureSet capLoad)
	{
		if (!loaderStopped && DateTime.Now > this.lastUpdate.Add(this.progUpdateRate))
		{
			this.lastUpdate = DateTime.Now;
			if (CapLoad != null)
			{
				long percent = 100L * capLoad.TotalPacketCount() / CapLoad.TotalSize();
				UpdateProgressBar((int)percent);
			}
			this.lastUpdate = DateTime.Now;
		}
	}

	public delegate void ResultsCallback(IList<ConnectionFlow> cons);

	private void UpdateProgressBar(int value)
	{
		if (progressBar.Value < value && !loaderStopped)
		{
			try
			{
				if (this.progressBar.InvokeRequired)
				{
					this.progressBar.Invoke(new Action(() =>
					{
						progressBar.Style = ProgressBarStyle.Blocks;
						this.progressBar.Value = value;
					}));
				}
				else
				{
					if (this.progressBar.Style != ProgressBarStyle.Blocks)
					{
						this.progressBar.Style = ProgressBarStyle.Blocks;
					}
					this.progressBar.Value = value;
				}
			}
			catch (ObjectDisposedException) { }
		}
	}

	public void AppendLog(string text)
	{
		if (!this.loaderStopped)
			GuiExtensions.AppendTextWithLock(progLabel, text + StringResources.Lookup(520809450));
	}

	private void clicked_closeForm(object sender, FormClosingEventArgs e)
	{
		this.loaderStopped = true;
		if (aggreUpdateTimer != null && aggreUpdateTimer.Enabled)
		{
			aggreUpdateTimer.Stop();
		}
	}

	private void cbx_downloadFile_CheckChanged(object sender, EventArgs e)
	{
		DownloadFiles = cbx_downloadFile.Checked;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeForm()
	{
		ComponentResourceManager resources = new ComponentResourceManager(typeof(AnalysisProgressForm));
		this.progressBar = new ProgressBar();
		this.cbx_downloadFile = new CheckBox();
		this.progLabel = new TextBox();
		this.SuspendLayout();
		// 
		// progressBar
		// 
		this.progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		this.progressBar.Location = new Point(12, 22);
		this.progressBar.Name = StringResources.Lookup(520811279);
		this.progressBar.Size = new Size(260, 23);
		this.progressBar.Style = ProgressBarStyle.Marquee;
		this.progressBar.TabIndex = 0;
		// 
		// cbx_downloadFile
		// 
		this.cbx_downloadFile.AutoSize = true;
		this.cbx_downloadFile.Checked = true;
		this.cbx_downloadFile.CheckState = CheckState.Checked;
		this.cbx_downloadFile.Location = new Point(13, 52);
		this.cbx_downloadFile.Name = StringResources.Lookup(520811292);
		this.cbx_downloadFile.Size = new Size(176, 17);
		this.cbx_downloadFile.TabIndex = 1;
		this.cbx_downloadFile.Text = StringResources.Lookup(520811325);
		this.cbx_downloadFile.UseVisualStyleBackColor = true;
		this.cbx_downloadFile.Click += new EventHandler(this.cbx_downloadFile_CheckChanged);
		// 
		// progLabel
		// 
		this.progLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		this.progLabel.Location = new Point(12, 76);
		this.progLabel.Multiline = true;
		this.progLabel.Name = StringResources.Lookup(520811347);
		this.progLabel.ReadOnly = true;
		this.progLabel.ScrollBars = ScrollBars.Vertical;
		this.progLabel.Size = new Size(260, 176);
		this.progLabel.TabIndex = 2;
		// 
		// AnalysisProgressForm
		// 
		this.AutoScaleDimensions = new SizeF(6F, 13F);
		this.AutoScaleMode = AutoScaleMode.Font;
		this.ClientSize = new Size(284, 264);
		this.Controls.Add(this.progLabel);
		this.Controls.Add(this.cbx_downloadFile);
		this.Controls.Add(this.progressBar);
		this.Icon = (Icon)resources.GetObject(StringResources.Lookup(520808352));
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = StringResources.Lookup(520811372);
		this.Text = StringResources.Lookup(520811376);
		this.FormClosing += new FormClosingEventHandler(this.clicked_closeForm);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
