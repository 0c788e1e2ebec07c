/*
 * Writes a pcapng capture file. The constructor settles the file name, opens the stream, and
 * writes a section header block plus one interface description block per link type. Callers then
 * append frames as prebuilt block header bytes plus payload, and Close flushes and closes the
 * stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PacketParser;
using PcapFileHandler;

internal sealed class PcapNgWriter : IFrameWriter, IDisposable {
    private string pathname;
    private FileStream fileStream;
    private bool isOpen;

    private PcapNgWriter() {
        // do not allow caller to create uninitialized instance of this class.
    }

    /// <summary>
    /// The name is passed by ref so the caller sees the extension that was added: "trace" becomes
    /// "trace.pcap" and "trace.cap" becomes "trace.cap.ng.pcap"; names already ending in .pcap, in
    /// any case, stay as they are.
    /// </summary>
    public PcapNgWriter(ref string outputPathname, FileMode mode, Int32 bufferSize, Boolean littleEndian, ISet<PcapFileHandler.PcapFrame.DataLinkTypeEnum> linkTypes) {
        if (!outputPathname.EndsWith(".pcap", StringComparison.InvariantCultureIgnoreCase)) {
            if (outputPathname.EndsWith(".cap", StringComparison.InvariantCultureIgnoreCase)) {
                outputPathname += ".ng.pcap";
            } else {
                outputPathname += ".pcap";
            }
        }

        this.pathname = outputPathname;
        // Other processes may read the file while it is being written; SequentialScan hints
        // forward-only access.
        this.fileStream = new FileStream(outputPathname, mode, System.IO.FileAccess.Write, System.IO.FileShare.Read, bufferSize, FileOptions.SequentialScan);
        this.isOpen = true;

        // write shb
        List<object> raw = new List<object>();
        // Byte-order magic, version 1.0 and a section length of -1, which pcapng uses for an
        // unspecified length; the whole block comes to 28 bytes.
        raw.Add((UInt32)0x1A2B3C4D);
        raw.Add((UInt16)1);
        raw.Add((UInt16)0);
        raw.Add((Int64)(-1));
        WriteBlock(this.fileStream, CaptureFile.RecordBlock.PcapNgBlockType.SectionHeader, raw, littleEndian);

        // write idb
        foreach (PcapFileHandler.PcapFrame.DataLinkTypeEnum linkType in linkTypes) {
            raw.Clear();
            // Each link type gets its own 20-byte interface block, written in the set's
            // enumeration order.
            raw.Add((UInt16)linkType);
            raw.Add((UInt16)0);
            raw.Add((UInt32)123456);
            WriteBlock(this.fileStream, CaptureFile.RecordBlock.PcapNgBlockType.InterfaceDescription, raw, littleEndian);
        }
    }

    public Boolean IsOpen {
        get {
            return this.isOpen;
        }
    }

    public String Filename {
        get {
            return this.pathname;
        }
    }

    public Boolean OutputIsPcapNg {
        get {
            return true;
        }
    }

    /// <summary>
    /// Lays out the type, a length placeholder, the fields and a trailing length, then fills both
    /// lengths with the total byte count. Each piece is reversed on its own when the requested byte
    /// order differs from the machine's, so multi-byte fields flip without changing position.
    /// </summary>
    private void WriteBlock(FileStream fs, CaptureFile.RecordBlock.PcapNgBlockType blockType, List<object> raw, Boolean littleEndian) {
        List<byte[]> bytes = new List<byte[]>();

        bytes.Add(BitConverter.GetBytes((UInt32)blockType));
        bytes.Add(new byte[4]); // reserve 4 bytes for the length

        foreach (object o in raw) {
            if (o is Int64) {
                bytes.Add(BitConverter.GetBytes((Int64)o));
            } else if (o is UInt32) {
                bytes.Add(BitConverter.GetBytes((UInt32)o));
            } else if (o is UInt16) {
                bytes.Add(BitConverter.GetBytes((UInt16)o));
            } else {
                throw new ArgumentException("Unhandled type of raw data - need to code for this new type");
            }
        }

        bytes.Add(new byte[4]);

        Int32 len = 0;
        foreach (byte[] b in bytes) {
            len += b.Length;
        }

        bytes[1] = BitConverter.GetBytes(len);
        bytes[bytes.Count - 1] = BitConverter.GetBytes(len);

        foreach (byte[] b in bytes) {
            if (BitConverter.IsLittleEndian != littleEndian) {
                Array.Reverse(b);
            }

            fs.Write(b, 0, b.Length);
        }
    }

    public void WriteFrame(PcapFileHandler.PcapFrame frame) {
        this.WriteFrame(frame, false);
    }

    public void WriteFrame(PcapFileHandler.PcapFrame frame, Boolean discardPayload) {
        throw new NotSupportedException();
    }

    public void WriteFrame(byte[] packetBytes, byte[] payloadBytes, Boolean littleEndian) {
        byte[] padBytes = null;

        // Blocks must end on a 4-byte boundary: a 61-byte payload after a 28-byte header gets 3
        // pad bytes, and the total length at offset 4 is rewritten as 28 + 61 + 3 + 4 = 96.
        if (payloadBytes.Length % 4 != 0) {
            padBytes = new Byte[4 - payloadBytes.Length % 4];

            byte[] len = BitConverter.GetBytes(packetBytes.Length + payloadBytes.Length + padBytes.Length + 4);
            if (BitConverter.IsLittleEndian != littleEndian) {
                Array.Reverse(len);
            }

            Array.Copy(len, 0, packetBytes, 4, 4);
        }

        this.fileStream.Write(packetBytes, 0, packetBytes.Length);
        this.fileStream.Write(payloadBytes, 0, payloadBytes.Length);
        if (padBytes != null) {
            this.fileStream.Write(padBytes, 0, padBytes.Length);
        }

        // The trailing length repeats bytes 4 to 7 of packetBytes, already in file byte order, so
        // it always matches the header's length.
        this.fileStream.Write(packetBytes, 4, 4);
    }

    public void Close() {
        this.fileStream.Flush();
        this.fileStream.Close();

        this.isOpen = false;
    }

    public void Dispose() {
        // A writer already closed has nothing left to flush.
        if (this.isOpen) {
            this.Close();
        }
    }
}
