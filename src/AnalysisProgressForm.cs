/*
 * Shows a small window with a progress bar and a read-only log while RunAnalysis pulls connection
 * flows from a capture set through a QueueWorker. Flows on the same endpoints are folded together
 * or split by time, and throughput figures are reported at the end. A WinForms timer polls the
 * capture set's bytes read to move the bar. Closing the window sets loaderStopped, which the
 * analysis loop, the bar and the log all check, so the work stops and no more output is written.
 * The close-when-done choice is kept in a static field, so later instances start with the user's
 * last setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading;

public sealed class AnalysisProgressForm : Form
{
	/// <summary>
	/// UpdateFormState skips a refresh when less than this gap (100 ms) has passed since
	/// lastUpdate.
	/// </summary>
	private readonly TimeSpan progUpdateRate = new TimeSpan(0, 0, 0, 0, 100);
	private CaptureSet captureSet = null;
	/// <summary>
	/// Set once the form is closing. After that, RunAnalysis returns after the current flow, and
	/// AppendLog and UpdateProgressBar stop touching the controls.
	/// </summary>
	private bool loaderStopped;
	private DateTime lastUpdate;
	private System.Windows.Forms.Timer updateTimer;
	private IContainer components;
	private ProgressBar progressBar;
	private CheckBox cbx_closeWhenDone;
	private TextBox progressLog;
	/// <summary>
	/// Static, so the checkbox state carries over to every later instance in the process; the
	/// constructor copies it into the checkbox.
	/// </summary>
	private static bool CloseWhenDone = true;

	internal AnalysisProgressForm()
	{
		this.captureSet = null;

		InitializeForm();
		this.cbx_closeWhenDone.Checked = CloseWhenDone;
		// MinValue lets the first timer tick pass the throttle in UpdateFormState at once.
		this.lastUpdate = DateTime.MinValue;
		// The timer polls every 200 ms. Until RunAnalysis sets captureSet, the tick passes null
		// and the bar stays in marquee mode.
		this.updateTimer = new System.Windows.Forms.Timer();
		this.updateTimer.Tick += new EventHandler(UpdateTimer_Tick);
		this.updateTimer.Interval = 200;
		this.updateTimer.Start();
	}

	private void UpdateTimer_Tick(object sender, EventArgs e)
	{
		UpdateFormState(captureSet);
	}

	/// <summary>
	/// Aggregate connections while displaying the progress in this form.
	/// </summary>
	public List<ConnectionFlow> RunAnalysis(CaptureSet captureSet,
		ICollection<ProtocolIdentification.ProtocolModel> protoModels,
		List<ProtocolIdentification.AttributeMeters.IAttributeMeter> meters, bool calculateAttributes,
		bool forceUnprocessed, IDictionary<string, int> meterWeights, out IEnumerable<HostProfile> hostProfiles,
        bool collectHosts)
	{
		// Stored so the timer ticks read bytes-read from the same set that is being analysed.
		this.captureSet = captureSet;
		DateTime start = DateTime.Now;
		AppendLog(StringResources.Lookup(520811245));
		// The capture set itself is used as the lock while its captures are listed, and again
		// below while the summary is built.
		lock (captureSet)
		{
			foreach (CaptureFile2 f in captureSet.GetCaptures())
			{
				AppendLog(f.GetFileInfo().Name + StringResources.Lookup(520814337) + f.GetFileInfo().Length.ToString() + StringResources.Lookup(520811254));
			}
		}

		// Counts the packets of every flow returned, including zero-byte flows that are not kept.
		int packetCount = 0;
		// Indexes the newest kept flow per endpoint pair, while flows holds every kept flow in the
		// order it was added.
		SortedList<Connection, ConnectionFlow> flowsByConnection = new SortedList<Connection, ConnectionFlow>();
		List<ConnectionFlow> flows = new List<ConnectionFlow>();

		int flowTimeoutMinutes = 17;
		int maxFlows = 4000;
		int idleInterval = 3000;
		using (var connectionAggregator = new QueueWorker(flowTimeoutMinutes, maxFlows, idleInterval, () => Thread.Sleep(50), protoModels, meters, calculateAttributes, meterWeights, collectHosts))
		{
			foreach (ConnectionFlow flow in connectionAggregator.aggregate(captureSet.SortedPackets))
			{
				packetCount += flow.GetPacketCount();
				// Flows with no bytes are dropped unless forceUnprocessed asks to keep them.
				if (flow.GetByteCount() > 0 || forceUnprocessed)
				{
					if (!flowsByConnection.ContainsKey(flow.GetEndpoints()))
					{
						flowsByConnection.Add(flow.GetEndpoints(), flow);
						flows.Add(flow);
					}
					else
					{
						ConnectionFlow existing = flowsByConnection[flow.GetEndpoints()];
						DateTime end = existing.GetLastSeen();
						// A flow last seen more than 10 minutes after the stored flow's last-seen
						// time becomes a separate entry and replaces the stored flow in the index;
						// otherwise it is merged. Example: stored flow last seen at minute 0, new
						// one at minute 11 gives a new flow; a new one at minute 8 is merged.
						if (end.AddMinutes(10.0) < flow.GetLastSeen())
						{
							flowsByConnection[flow.GetEndpoints()] = flow;  // follow up communication on same ports/protocol 10 minutes later is considered a new seperate connection
							flows.Add(flow);
						}
						else
							existing.MergeFrom(flow);
					}
				}

				// Checked after each flow, so closing the form ends the analysis. The out
				// parameter hostProfiles must still be assigned, and the timer stop, final bar
				// update and summary are skipped.
				if (loaderStopped)
				{
					hostProfiles = connectionAggregator.getHostProfiles();
					return flows;
				}
			}
			hostProfiles = connectionAggregator.getHostProfiles();
		}
		// The bar is forced to 100 at the end; UpdateProgressBar ignores this if the form has
		// already been closed.
		updateTimer.Stop();
		UpdateProgressBar(100);
		// Closes on its own only when the box is checked and the user has not closed the form
		// already. Close is marshalled with Invoke onto the form's thread, and any exception from
		// that call is ignored.
		if (this.cbx_closeWhenDone.Checked && !loaderStopped)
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
			lock (captureSet)
			{
				bytes = captureSet.TotalSize();
			}
			// Rates below divide by elapsed seconds. For 2,097,152 bytes in 2 s, bytes / seconds /
			// 1024 / 1024 gives 1 MiB/s, and the bytes * 8 form gives 8 Mibit/s.
			DateTime end = DateTime.Now;
			TimeSpan duration = end.Subtract(start);
			lock (captureSet)
			{
				AppendLog(StringResources.Lookup(520811008) + duration.TotalSeconds.ToString() + StringResources.Lookup(520811029));
				AppendLog(StringResources.Lookup(520811052) + flows.Count);
				AppendLog(StringResources.Lookup(520811069) + packetCount + StringResources.Lookup(520814337) + (int)(packetCount / duration.TotalSeconds) + StringResources.Lookup(520811085));
				AppendLog(StringResources.Lookup(520811100) + captureSet.SortedPackets);
				AppendLog(StringResources.Lookup(520811109) + captureSet.Limit);
				AppendLog(StringResources.Lookup(520811404) + bytes + StringResources.Lookup(520814337) + (bytes / duration.TotalSeconds / 1024.0 / 1024.0).ToString(StringResources.Lookup(520811421)) +
					StringResources.Lookup(520811413) + (bytes * 8 / duration.TotalSeconds / 1024.0 / 1024.0).ToString(StringResources.Lookup(520811421)) + StringResources.Lookup(520811431));
				// Guarded so the integer average of bytes per packet never divides by zero.
				if (packetCount > 0)
					AppendLog(StringResources.Lookup(520811440) + bytes / packetCount);
				// Logs each capture's offset ranges as start, length and start plus length.
				foreach (CaptureFile2 capture in captureSet.GetCaptures())
				{
					foreach (KeyValuePair<long, long> range in capture.GetOffsets())
					{
						AppendLog(StringResources.Lookup(520811484) + capture.GetFileInfo().Name + StringResources.Lookup(520809297) +
							range.Key + StringResources.Lookup(520811515) + range.Value + StringResources.Lookup(520811505) + (range.Key + range.Value) + StringResources.Lookup(520809450));
					}
				}
			}
		}
		return flows;
	}

	private void UpdateFormState(CaptureSet captureSet)
	{
		// Refreshes only when not stopped and when more than progUpdateRate has passed. Percent is
		// bytes read times 100 over total size; for example, 250 of 1,000 bytes gives 25.
		if (!loaderStopped && DateTime.Now > this.lastUpdate.Add(this.progUpdateRate))
		{
			this.lastUpdate = DateTime.Now;
			if (captureSet != null)
			{
				long percent = 100L * captureSet.TotalBytesRead() / captureSet.TotalSize();
				UpdateProgressBar((int)percent);
			}
			this.lastUpdate = DateTime.Now;
		}
	}

	public delegate void ResultsCallback(IList<ConnectionFlow> cons);

	private void UpdateProgressBar(int value)
	{
		// Only moves the bar forward: a value at or below the current one, or any value after
		// stopping, is ignored. Off the UI thread the change is marshalled with Invoke. Either
		// path switches the bar from its initial marquee style to blocks, and
		// ObjectDisposedException is swallowed.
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
		// Text is dropped once the form is closing; otherwise each entry is appended with a
		// looked-up terminator through GuiExtensions.AppendTextWithLock.
		if (!this.loaderStopped)
			GuiExtensions.AppendTextWithLock(progressLog, text + StringResources.Lookup(520809450));
	}

	private void clicked_closeForm(object sender, FormClosingEventArgs e)
	{
		// Runs on FormClosing whichever way the form is closed, including the Close invoked at the
		// end of RunAnalysis.
		this.loaderStopped = true;
		if (updateTimer != null && updateTimer.Enabled)
		{
			updateTimer.Stop();
		}
	}

	private void cbx_closeWhenDone_CheckChanged(object sender, EventArgs e)
	{
		// Wired to Click; copies the new state to the static default so later forms pick it up.
		CloseWhenDone = cbx_closeWhenDone.Checked;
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
		this.cbx_closeWhenDone = new CheckBox();
		this.progressLog = new TextBox();
		this.SuspendLayout();
		// 
		// progressBar
		// 
		this.progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		this.progressBar.Location = new Point(12, 22);
		this.progressBar.Name = StringResources.Lookup(520811279);
		this.progressBar.Size = new Size(260, 23);
		// Marquee until the first real percentage arrives, when UpdateProgressBar switches the
		// style to blocks.
		this.progressBar.Style = ProgressBarStyle.Marquee;
		this.progressBar.TabIndex = 0;
		// 
		// cbx_closeWhenDone
		// 
		this.cbx_closeWhenDone.AutoSize = true;
		// Designer default; the constructor then overwrites it with the static CloseWhenDone.
		this.cbx_closeWhenDone.Checked = true;
		this.cbx_closeWhenDone.CheckState = CheckState.Checked;
		this.cbx_closeWhenDone.Location = new Point(13, 52);
		this.cbx_closeWhenDone.Name = StringResources.Lookup(520811292);
		this.cbx_closeWhenDone.Size = new Size(176, 17);
		this.cbx_closeWhenDone.TabIndex = 1;
		this.cbx_closeWhenDone.Text = StringResources.Lookup(520811325);
		this.cbx_closeWhenDone.UseVisualStyleBackColor = true;
		this.cbx_closeWhenDone.Click += new EventHandler(this.cbx_closeWhenDone_CheckChanged);
		// 
		// progressLog
		// 
		this.progressLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		this.progressLog.Location = new Point(12, 76);
		this.progressLog.Multiline = true;
		this.progressLog.Name = StringResources.Lookup(520811347);
		this.progressLog.ReadOnly = true;
		this.progressLog.ScrollBars = ScrollBars.Vertical;
		this.progressLog.Size = new Size(260, 176);
		this.progressLog.TabIndex = 2;
		// 
		// AnalysisProgressForm
		// 
		this.AutoScaleDimensions = new SizeF(6F, 13F);
		this.AutoScaleMode = AutoScaleMode.Font;
		this.ClientSize = new Size(284, 264);
		this.Controls.Add(this.progressLog);
		this.Controls.Add(this.cbx_closeWhenDone);
		this.Controls.Add(this.progressBar);
		this.Icon = (Icon)resources.GetObject(StringResources.Lookup(520808352));
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = StringResources.Lookup(520811372);
		this.Text = StringResources.Lookup(520811376);
		// FormClosing drives the loaderStopped flag that RunAnalysis polls.
		this.FormClosing += new FormClosingEventHandler(this.clicked_closeForm);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
