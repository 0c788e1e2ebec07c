/*
 * Shows one connection flow's endpoints, MAC addresses and start time, and a transcript of its
 * packet payloads colored by direction. The constructor fills the labels, renders the transcript,
 * then starts a worker task that exports the flow's captures. The worker appends one line per
 * capture to the transcript and attaches the last capture to the drag picture. The transcript is
 * rebuilt from scratch whenever the encoding or preview count changes. The drag picture lets that
 * capture file be dragged out as a file drop or opened in the main form by double-click.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
public sealed class TranscriptForm : Form
{

    #region enums
    internal enum TranscriptEncoding
    {
        ASCII,
        Hex
    }
    #endregion

    #region structs
    /// <summary>
    /// The same two colors mark the source and destination labels and the background of each
    /// packet's text in the transcript, so a color ties a line to its endpoint.
    /// </summary>
    internal struct ColorPalette
    {
        internal static readonly Color LocalColor = Color.LightPink;
        internal static readonly Color RemoteColor = Color.LightSkyBlue;
    }
    #endregion

    #region fields
    private IContainer components;
    private Label lblSource;
    private Label lblDestination;
    private Label lblSourceMAC;
    private Label lblStartTime;
    private Label lblDestinationMAC;
    private Label lblSourceValue;
    private Label lblDestinationValue;
    private Label lblSourceMACValue;
    private Label lblDestinationMACValue;
    private Label lblStartTimeValue;
    private ComboBox cmbTranscriptEncodeType;
    private Label lblEncoding;
    private NumericUpDown nmiPreviewPacketCount;
    private Label lblPreviewPackets;
    private Label lblLength;
    private Label lblIncludedPacketDetail;
    private PictureBox picDragMe;
    private SplitContainer splitContainer;
    private RichTextBox txtPacketTranscript;
    private NumericUpDown nmeFontSize;
    private Label lblFontSize;
    private ConnectionFlow flow;
    private IPEndPoint sourceEndPoint;
    private IPEndPoint destinationEndPoint;
    private MainForm mainForm;
    #endregion

    #region constructors
    public TranscriptForm(ConnectionFlow origin, MainForm main)
    {
        this.InitializeComponent();
        // Called directly with null event args so the designer's 7-point Courier New is replaced
        // at once by a monospace font at the spinner's initial 8 points.
        this.FontSizeChanged(this, null);
        this.txtPacketTranscript.Focus();
        this.Text = "Backup Details - " + origin.ToString();
        this.mainForm = main;
        this.lblSourceValue.BackColor = ColorPalette.LocalColor;
        this.lblDestinationValue.BackColor = ColorPalette.RemoteColor;
        foreach (TranscriptEncoding value in Enum.GetValues(typeof(TranscriptEncoding)))
        {
            this.cmbTranscriptEncodeType.Items.Add(value);
        }
        // This raises SelectedIndexChanged before flow is assigned, so the ShowTranscript it
        // triggers finds flow null and does nothing; the explicit call further down does the first
        // render.
        this.cmbTranscriptEncodeType.SelectedItem = TranscriptEncoding.ASCII;
        this.flow = origin;
        this.sourceEndPoint = this.flow.GetSourceEndpoint();
        // The destination is whichever endpoint of the pair is not the source: if the lower
        // endpoint equals the source, the upper one is used, and otherwise the lower one.
        if (this.flow.GetEndpoints().GetLowerEndpoint().Equals(this.sourceEndPoint))
        {
            this.destinationEndPoint = this.flow.GetEndpoints().GetUpperEndpoint();
        }
        else
        {
            this.destinationEndPoint = this.flow.GetEndpoints().GetLowerEndpoint();
        }
        // Each endpoint is shown as address, protocol and port joined by colons.
        this.lblSourceValue.Text = this.sourceEndPoint.Address + ":" + this.flow.GetEndpoints().GetProtocol() + ":" + this.sourceEndPoint.Port;
        this.lblDestinationValue.Text = this.destinationEndPoint.Address + ":" + this.flow.GetEndpoints().GetProtocol() + ":" + this.destinationEndPoint.Port;
        this.lblSourceMACValue.Text = this.flow.GetSourceMac().ToString();
        this.lblDestinationMACValue.Text = this.flow.GetDestinationMac().ToString();
        this.lblStartTimeValue.Text = this.flow.GetFirstSeen().ToString();
        var detail = this.flow.GetHandler().ComputeBestMatch();
        // A null result or a null first item leaves the detail label empty.
        if (detail != null && detail.Item1 != null)
        {
            this.lblIncludedPacketDetail.Text = detail.Item1;
        }
        else
        {
            this.lblIncludedPacketDetail.Text = string.Empty;
        }
        this.ShowTranscript();
        this.txtPacketTranscript.Focus();
        this.txtPacketTranscript.Select();
        // The lookup runs on a worker task, and every change to the text box goes back to the
        // form's thread through Invoke, which needs the form's handle even before it is shown.
        this.CreateHandle();
        Task.Factory.StartNew(() =>
        {
            CaptureFile2 previous = null;
            main.ExportFlowCapture(origin, (info) =>
            {
                // previous lags one callback behind, so each callback prints the capture from the
                // call before it; with captures A, B and C, A and B are printed and C is left in
                // previous.
                CaptureFile2 capture = previous;
                previous = info.Item1;
                if (capture != null)
                {
                    // Invoke blocks the worker until the UI thread has appended the line, so lines
                    // appear in callback order.
                    this.Invoke((Action)delegate
                    {
                        lock (this.txtPacketTranscript)
                        {
                            this.txtPacketTranscript.AppendText(capture.GetFileInfo().ToString() + " " + capture.GetTotalLength() + " - Packet received from " + capture.GetTimeStart());
                            this.txtPacketTranscript.AppendText(" and sent to " + capture.GetTimeEnd() + " using port " + capture.GetIndex() + Environment.NewLine);
                        }
                    });
                }
            }, main.GetFlowCaptures(origin), true);
            // The last item, the flow's own capture, goes to the drag picture instead.
            CaptureFile2 flowCapture = previous;
            // If no callback ran, flowCapture is null and the Tag stays null, though the arrow
            // image is still set; the hover handlers then fall back to the power-on image.
            this.Invoke((Action)delegate
            {
                this.picDragMe.Tag = flowCapture;
                this.picDragMe.Image = ImageResources.GetRightArrow();
            });
        });
    }
    #endregion

    #region methods
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        var resources = new System.ComponentModel.ComponentResourceManager(typeof(TranscriptForm));
        lblSource = new Label();
        lblDestination = new Label();
        lblSourceMAC = new Label();
        lblStartTime = new Label();
        lblDestinationMAC = new Label();
        lblSourceValue = new Label();
        lblDestinationValue = new Label();
        lblSourceMACValue = new Label();
        lblDestinationMACValue = new Label();
        lblStartTimeValue = new Label();
        cmbTranscriptEncodeType = new ComboBox();
        lblEncoding = new Label();
        nmiPreviewPacketCount = new NumericUpDown();
        lblPreviewPackets = new Label();
        lblLength = new Label();
        lblIncludedPacketDetail = new Label();
        picDragMe = new PictureBox();
        splitContainer = new SplitContainer();
        nmeFontSize = new NumericUpDown();
        lblFontSize = new Label();
        txtPacketTranscript = new RichTextBox();
        ((System.ComponentModel.ISupportInitialize)(nmiPreviewPacketCount)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(picDragMe)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(splitContainer)).BeginInit();
        splitContainer.Panel1.SuspendLayout();
        splitContainer.Panel2.SuspendLayout();
        splitContainer.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(nmeFontSize)).BeginInit();
        this.SuspendLayout();
        lblSource.AutoSize = true;
        lblSource.Location = new System.Drawing.Point(9, 9);
        lblSource.Name = "lblSource";
        lblSource.Size = new System.Drawing.Size(39, 13);
        lblSource.TabIndex = 1;
        lblSource.Text = "Source";
        lblDestination.AutoSize = true;
        lblDestination.Location = new System.Drawing.Point(9, 22);
        lblDestination.Name = "lblDestination";
        lblDestination.Size = new System.Drawing.Size(44, 13);
        lblDestination.TabIndex = 2;
        lblDestination.Text = "Destination";
        lblSourceMAC.AutoSize = true;
        lblSourceMAC.Location = new System.Drawing.Point(9, 35);
        lblSourceMAC.Name = "lblSourceMAC";
        lblSourceMAC.Size = new System.Drawing.Size(61, 13);
        lblSourceMAC.TabIndex = 3;
        lblSourceMAC.Text = "Source MAC: ";
        lblStartTime.AutoSize = true;
        lblStartTime.Location = new System.Drawing.Point(9, 61);
        lblStartTime.Name = "lblStartTime";
        lblStartTime.Size = new System.Drawing.Size(47, 13);
        lblStartTime.TabIndex = 4;
        lblStartTime.Text = "Start time: ";
        lblDestinationMAC.AutoSize = true;
        lblDestinationMAC.Location = new System.Drawing.Point(9, 48);
        lblDestinationMAC.Name = "lblDestinationMAC";
        lblDestinationMAC.Size = new System.Drawing.Size(53, 13);
        lblDestinationMAC.TabIndex = 5;
        lblDestinationMAC.Text = "Dest. MAC: ";
        lblSourceValue.AutoSize = true;
        lblSourceValue.Location = new System.Drawing.Point(76, 8);
        lblSourceValue.Name = "lblSourceValue";
        lblSourceValue.Size = new System.Drawing.Size(35, 13);
        lblSourceValue.TabIndex = 6;
        lblSourceValue.Text = "label1";
        lblDestinationValue.AutoSize = true;
        lblDestinationValue.Location = new System.Drawing.Point(76, 21);
        lblDestinationValue.Name = "lblDestinationValue";
        lblDestinationValue.Size = new System.Drawing.Size(35, 13);
        lblDestinationValue.TabIndex = 7;
        lblDestinationValue.Text = "label1";
        lblSourceMACValue.AutoSize = true;
        lblSourceMACValue.Location = new System.Drawing.Point(76, 34);
        lblSourceMACValue.Name = "lblSourceMACValue";
        lblSourceMACValue.Size = new System.Drawing.Size(35, 13);
        lblSourceMACValue.TabIndex = 8;
        lblSourceMACValue.Text = "label1";
        lblDestinationMACValue.AutoSize = true;
        lblDestinationMACValue.Location = new System.Drawing.Point(76, 47);
        lblDestinationMACValue.Name = "lblDestinationMACValue";
        lblDestinationMACValue.Size = new System.Drawing.Size(35, 13);
        lblDestinationMACValue.TabIndex = 9;
        lblDestinationMACValue.Text = "label1";
        lblStartTimeValue.AutoSize = true;
        lblStartTimeValue.Location = new System.Drawing.Point(76, 60);
        lblStartTimeValue.Name = "lblStartTimeValue";
        lblStartTimeValue.Size = new System.Drawing.Size(35, 13);
        lblStartTimeValue.TabIndex = 10;
        lblStartTimeValue.Text = "label1";
        cmbTranscriptEncodeType.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbTranscriptEncodeType.FormattingEnabled = true;
        cmbTranscriptEncodeType.Location = new System.Drawing.Point(258, 96);
        cmbTranscriptEncodeType.Name = "cmbTranscriptEncodeType";
        cmbTranscriptEncodeType.Size = new System.Drawing.Size(63, 21);
        cmbTranscriptEncodeType.TabIndex = 11;
        cmbTranscriptEncodeType.SelectedIndexChanged += new System.EventHandler(this.EncodingChanged);
        lblEncoding.AutoSize = true;
        lblEncoding.Location = new System.Drawing.Point(200, 99);
        lblEncoding.Name = "label1";
        lblEncoding.Size = new System.Drawing.Size(52, 13);
        lblEncoding.TabIndex = 12;
        lblEncoding.Text = "Encoding:";
        nmiPreviewPacketCount.Location = new System.Drawing.Point(93, 97);
        nmiPreviewPacketCount.Maximum = new decimal(new int[] { int.MaxValue, 0, 0, 0 });
        nmiPreviewPacketCount.Name = "nmiPreviewPacketCount";
        nmiPreviewPacketCount.Size = new System.Drawing.Size(95, 20);
        nmiPreviewPacketCount.TabIndex = 13;
        nmiPreviewPacketCount.Value = new decimal(new int[] { 100, 0, 0, 0 });
        nmiPreviewPacketCount.ValueChanged += new System.EventHandler(this.PreviewPacketCountChanged);
        nmiPreviewPacketCount.Click += new System.EventHandler(this.PreviewPacketCountClick);
        lblPreviewPackets.AutoSize = true;
        lblPreviewPackets.Location = new System.Drawing.Point(9, 99);
        lblPreviewPackets.Name = "label2";
        lblPreviewPackets.Size = new System.Drawing.Size(78, 13);
        lblPreviewPackets.TabIndex = 14;
        lblPreviewPackets.Text = "Preview packets:";
        lblLength.AutoSize = true;
        lblLength.Location = new System.Drawing.Point(9, 74);
        lblLength.Name = "label3";
        lblLength.Size = new System.Drawing.Size(52, 13);
        lblLength.TabIndex = 15;
        lblLength.Text = "Length";
        lblIncludedPacketDetail.AutoSize = true;
        lblIncludedPacketDetail.Location = new System.Drawing.Point(76, 73);
        lblIncludedPacketDetail.Name = "lblIncludedPacketDetail";
        lblIncludedPacketDetail.Size = new System.Drawing.Size(35, 13);
        lblIncludedPacketDetail.TabIndex = 16;
        lblIncludedPacketDetail.Text = StringResources.Lookup(520800924);
        picDragMe.AccessibleDescription = "Resize";
        picDragMe.AccessibleRole = AccessibleRole.Grip;
        picDragMe.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        picDragMe.Image = ImageResources.GetPowerOn32();
        picDragMe.Location = new System.Drawing.Point(426, 10);
        picDragMe.Name = "picDragMe";
        picDragMe.Size = new System.Drawing.Size(60, 80);
        picDragMe.TabIndex = 17;
        picDragMe.TabStop = false;
        picDragMe.DoubleClick += new System.EventHandler(this.DragMeDoubleClick);
        picDragMe.MouseDown += new MouseEventHandler(this.DragMeMouseDown);
        picDragMe.MouseEnter += new System.EventHandler(this.DragMeMouseEnter);
        picDragMe.MouseLeave += new System.EventHandler(this.DragMeMouseLeave);
        splitContainer.Dock = DockStyle.Fill;
        splitContainer.FixedPanel = FixedPanel.Panel1;
        splitContainer.IsSplitterFixed = true;
        splitContainer.Location = new System.Drawing.Point(0, 0);
        splitContainer.Name = "splitContainer1";
        splitContainer.Orientation = Orientation.Horizontal;

        splitContainer.Panel1.Controls.Add(this.nmeFontSize);
        splitContainer.Panel1.Controls.Add(this.lblFontSize);
        splitContainer.Panel1.Controls.Add(this.lblDestination);
        splitContainer.Panel1.Controls.Add(this.picDragMe);
        splitContainer.Panel1.Controls.Add(this.lblSource);
        splitContainer.Panel1.Controls.Add(this.lblIncludedPacketDetail);
        splitContainer.Panel1.Controls.Add(this.lblSourceMAC);
        splitContainer.Panel1.Controls.Add(this.lblLength);
        splitContainer.Panel1.Controls.Add(this.lblStartTime);
        splitContainer.Panel1.Controls.Add(this.lblPreviewPackets);
        splitContainer.Panel1.Controls.Add(this.lblDestinationMAC);
        splitContainer.Panel1.Controls.Add(this.nmiPreviewPacketCount);
        splitContainer.Panel1.Controls.Add(this.lblSourceValue);
        splitContainer.Panel1.Controls.Add(this.lblEncoding);
        splitContainer.Panel1.Controls.Add(this.lblDestinationValue);
        splitContainer.Panel1.Controls.Add(this.cmbTranscriptEncodeType);
        splitContainer.Panel1.Controls.Add(this.lblSourceMACValue);
        splitContainer.Panel1.Controls.Add(this.lblStartTimeValue);
        splitContainer.Panel1.Controls.Add(this.lblDestinationMACValue);
        splitContainer.Panel2.Controls.Add(this.txtPacketTranscript);
        splitContainer.Size = new System.Drawing.Size(496, 476);
        splitContainer.SplitterDistance = 123;
        splitContainer.TabIndex = 18;

        nmeFontSize.Location = new System.Drawing.Point(366, 97);
        nmeFontSize.Maximum = new decimal(new int[] { 18, 0, 0, 0 });
        nmeFontSize.Minimum = new decimal(new int[] { 3, 0, 0, 0 });
        nmeFontSize.Name = "nmeFontSize";
        nmeFontSize.Size = new System.Drawing.Size(53, 20);
        nmeFontSize.TabIndex = 19;
        nmeFontSize.Value = new decimal(new int[] { 8, 0, 0, 0 });
        nmeFontSize.ValueChanged += new System.EventHandler(this.FontSizeChanged);
        lblFontSize.AutoSize = true;
        lblFontSize.Location = new System.Drawing.Point(333, 99);
        lblFontSize.Name = StringResources.Lookup(520800924);
        lblFontSize.Size = new System.Drawing.Size(27, 13);
        lblFontSize.TabIndex = 18;
        lblFontSize.Text = "Size: ";
        txtPacketTranscript.DetectUrls = false;
        txtPacketTranscript.Dock = DockStyle.Fill;
        txtPacketTranscript.Font = new Font("Courier New", 7F);
        txtPacketTranscript.Location = new System.Drawing.Point(0, 0);
        txtPacketTranscript.Name = "txtPacketTranscript";
        txtPacketTranscript.ReadOnly = true;
        txtPacketTranscript.Size = new System.Drawing.Size(496, 349);
        txtPacketTranscript.TabIndex = 1;
        txtPacketTranscript.Text = string.Empty;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(496, 476);
        this.Controls.Add(this.splitContainer);
        this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
        this.Name = "frmDetails";
        this.Text = "Backup Details";
        this.Load += new System.EventHandler(this.FormLoad);
        ((System.ComponentModel.ISupportInitialize)(nmiPreviewPacketCount)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(picDragMe)).EndInit();
        splitContainer.Panel1.ResumeLayout(false);
        splitContainer.Panel1.PerformLayout();
        splitContainer.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(splitContainer)).EndInit();
        splitContainer.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(nmeFontSize)).EndInit();
        this.ResumeLayout(false);
    }

    /// <summary>
    /// Fills the transcript box with the flow's packets as ASCII or hexadecimal text, up to the chosen preview count
    /// </summary>
    private void ShowTranscript()
    {
        if (this.flow != null)
        {
            TranscriptEncoding encoding = (TranscriptEncoding)cmbTranscriptEncodeType.SelectedItem;
            List<PacketPipeline> pipelines = new List<PacketPipeline>();
            // One filter holding a single group with only this flow's endpoint pair is shared by
            // every pipeline.
            GroupFilter filter = new GroupFilter(false);
            SortedItemGroup<Connection> group = new SortedItemGroup<Connection>(true);
            group.AddItem(flow.GetEndpoints());
            filter.AddGroup(group);

            // One pipeline per capture file, each limited to the byte offsets from the segment's
            // first packet to its last.
            foreach (CaptureFile2 file in flow.GetSegments().Keys)
            {
                SortedList<long, long> range = new SortedList<long, long>();
                range.Add(flow.GetSegments()[file].GetFirstPacket().ByteOffset(), flow.GetSegments()[file].GetLastPacket().ByteOffset());
                pipelines.Add(new PacketPipeline(file, filter, range));
            }
            txtPacketTranscript.Clear();
            int shown = 0;
            int limit = (int)nmiPreviewPacketCount.Value;
            // EnumeratePackets cuts each payload to at most 1024 bytes and, with a null
            // keepReading, reads until every pipeline is exhausted.
            foreach (CapturedPacket packet in BinaryHelpers.EnumeratePackets(pipelines, 1024, null))
            {
                // Packets with no payload are skipped and do not count toward the preview limit.
                if (packet.GetPayloadLength() > 0)
                {
                    StringBuilder text = new StringBuilder();
                    if (encoding == TranscriptEncoding.ASCII)
                    {
                        // Clamps the payload to the frame's data: offset 54, length 1024 and 1000
                        // data bytes give an overflow of 78, so 946 bytes are converted.
                        int overflow = packet.GetPayloadOffset() + packet.GetPayloadLength() - packet.GetParsedFrame().Data.Length;
                        if (overflow < 0) overflow = 0;
                        string convert = Encoding.ASCII.GetString(packet.GetParsedFrame().Data, packet.GetPayloadOffset(), packet.GetPayloadLength() - overflow);
                        for (var cc = 0; cc < convert.Length; cc++)
                        {
                            char current = convert[cc];
                            // Control characters other than newline, carriage return and tab are
                            // shown as dots.
                            if (char.IsControl(current) && current != '\n' && current != '\r' && current != '\t')
                            {
                                text.Append('.');
                            }
                            else
                            {
                                text.Append(current);
                            }
                        }
                    }
                    else if (encoding == TranscriptEncoding.Hex)
                    {
                        int lineStart = 0;
                        int bytesPerLine = 64;
                        // With 64 bytes per line the width is 128 + 63 = 191 characters. Bytes are
                        // formatted with "X", so values below 0x10 take one digit and the break
                        // depends on character count rather than byte count. With two-digit bytes,
                        // 64 bytes fill 191 characters exactly.
                        int lineWidth = (bytesPerLine << 1) + bytesPerLine - 1;
                        for (var index = packet.GetPayloadOffset(); index < packet.GetPayloadOffset() + packet.GetPayloadLength(); index++)
                        {
                            text.Append(packet.GetParsedFrame().Data[index].ToString("X"));
                            if (text.Length - lineStart >= lineWidth)
                            {
                                text.Append(Environment.NewLine);
                                lineStart = text.Length;
                            }
                            else
                            {
                                text.Append(' ');
                            }
                        }
                    }
                    // The start is taken before appending, so the selection covers exactly the new
                    // packet text and only it gets the background color.
                    int start = this.txtPacketTranscript.Text.Length;
                    this.txtPacketTranscript.AppendText(text.ToString());
                    this.txtPacketTranscript.Select(start, text.Length);
                    // Packets sent from the flow's source endpoint take the source label's color;
                    // all others take the destination color.
                    if (packet.GetSourceEndpoint().Equals(this.flow.GetSourceEndpoint()))
                    {
                        this.txtPacketTranscript.SelectionBackColor = ColorPalette.LocalColor;
                    }
                    else
                    {
                        this.txtPacketTranscript.SelectionBackColor = ColorPalette.RemoteColor;
                    }
                    this.txtPacketTranscript.AppendText(Environment.NewLine);
                    // A limit of 0 still shows one packet, because the counter is incremented
                    // before the comparison.
                    if (++shown >= limit)
                    {
                        break;
                    }
                }
            }
            // After filling, the caret goes back to the start so the view shows the first packet.
            this.txtPacketTranscript.SelectionStart = 0;
            this.txtPacketTranscript.ScrollToCaret();
        }
    }

    /// <summary>
    /// Changing the encoding rebuilds the whole transcript, re-reading every pipeline.
    /// </summary>
    private void EncodingChanged(object sender, EventArgs e)
    {
        this.ShowTranscript();
        this.txtPacketTranscript.Focus();
    }

    /// <summary>
    /// A new count also rebuilds from the beginning rather than appending or trimming.
    /// </summary>
    private void PreviewPacketCountChanged(object sender, EventArgs e)
    {
        this.ShowTranscript();
        this.txtPacketTranscript.Focus();
    }

    private void FormLoad(object sender, EventArgs e)
    {
    }

    private void DragMeMouseDown(object sender, MouseEventArgs e)
    {
        // Only single clicks start a drag, so the second click of a double-click is left to
        // DragMeDoubleClick.
        if (e.Clicks == 1)
        {
            CaptureFile2 file = null;
            if (sender is PictureBox && (sender as PictureBox).Tag is CaptureFile2)
            {
                file = (sender as PictureBox).Tag as CaptureFile2;
            }
            else if (picDragMe.Tag != null && picDragMe.Tag is CaptureFile2)
            {
                file = (CaptureFile2)picDragMe.Tag;
            }
            if (file != null)
            {
                // The drag carries a file-drop list with the single full path of the capture file.
                this.DoDragDrop(new DataObject(DataFormats.FileDrop, new string[1]
                {
                    file.GetFileInfo().FullName
                }), DragDropEffects.All);
            }
        }
    }

    /// <summary>
    /// Hands the capture file behind the drag picture to the main form when the picture is double-clicked
    /// </summary>
    private void DragMeDoubleClick(object sender, EventArgs e)
    {
        CaptureFile2 file = null;
        // The search walks up from the sender through its parents, falling back to the picture's
        // own Tag; file is null if no capture has been attached yet.
        BinaryHelpers.FindTagInControl<CaptureFile2>(sender as Control, out file, picDragMe.Tag as CaptureFile2);
        this.mainForm.OpenCapture(file, null);
    }

    private void DragMeMouseEnter(object sender, EventArgs e)
    {
        // The hover image changes only once the worker has attached a capture.
        if (picDragMe.Tag != null)
        {
            picDragMe.Image = ImageResources.GetWindowList();
        }
    }

    private void DragMeMouseLeave(object sender, EventArgs e)
    {
        if (picDragMe.Tag != null)
        {
            picDragMe.Image = ImageResources.GetRightArrow();
        }
        else
        {
            picDragMe.Image = ImageResources.GetPowerOn32();
        }
    }

    private void PreviewPacketCountClick(object sender, EventArgs e)
    {
        // Selecting the whole text on click lets a typed number replace the old count.
        nmiPreviewPacketCount.Select(0, nmiPreviewPacketCount.Text.Length);
    }

    private void FontSizeChanged(object sender, EventArgs e)
    {
        // The size stays within the spinner's 3 to 18 bounds.
        txtPacketTranscript.Font = new System.Drawing.Font(FontFamily.GenericMonospace, (float)nmeFontSize.Value);
        txtPacketTranscript.Focus();
    }
    #endregion
}
