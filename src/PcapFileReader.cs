using System;
using System.Collections.Generic;
using System.IO;
using PcapFileHandler;

/// <summary>
/// Packet loader that handles a Pcap network file
/// </summary>
public sealed class PcapFileReader : CaptureFile2, IFrameSource
{
    internal PcapFileReader(string fileName, int index = 0) : base(fileName, index)
    {
        //begin by loading the global header to determine whether it is in big or little-endian format
        byte[] rawHeader;
        using (FileStream sourceFile = GetFileInfo().OpenRead())
        {
            rawHeader = CaptureFile2.ReadBytes(sourceFile, PcapHeaderLength);
        }
        //Magic # is first, determines the bit/byte order
        if (magicNumber == BinaryHelpers.ReadUInt32(rawHeader, 0, true))
        {
            isLittleEndian = true;
        }
        else
        {
            if (magicNumber == BinaryHelpers.ReadUInt32(rawHeader, 0, false))
            {
                isLittleEndian = false;
            }
            else
            {
                throw new InvalidDataException("Unable to identify this as a PCAP file.");
            }
        }
        //Version Major/Minor ignored
        timeZoneOffset = (int)BinaryHelpers.ReadUInt32(rawHeader, 8, isLittleEndian);
        //MaxCapturedLength ignored
        datalink = BinaryHelpers.ReadUInt32(rawHeader, 20, isLittleEndian);
    }

    public PcapFrame.DataLinkTypeEnum DataLinkType
    {
        get { return PcapFrame.GetDataLinkType(datalink); }
    }

    public bool IsLittleEndian
    {
        get { return isLittleEndian; }
    }

    /// <summary>
    /// Only files with the microsecond magic number are read.
    /// </summary>
    public bool UsesNanoseconds
    {
        get { return false; }
    }

    /// <summary>
    /// Reads the header of the first packet in the file.
    /// </summary>
    /// <returns></returns>
    public override Packet GetFirstPacket()
    {
        using (FileStream packetFile = this.OpenStream(false))
        {
            // Record headers start straight after the fixed-length global header.
            packetFile.Position = PcapHeaderLength;
            try
            {
                byte[] rawHeader;
                return ParseRecordHeader(packetFile, 1, out rawHeader);
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
        }
    }



    protected override Frame2 ReadFrame(FileStream packetFile, int absolutePacketNumber)
    {
        byte[] rawHeader;
        Packet packet = ParseRecordHeader(packetFile, absolutePacketNumber, out rawHeader);
        // The record header has already limited the captured length to maxPacketSize, so the cast
        // to int cannot overflow.
        byte[] rawData = ReadBytes(packetFile, (int)packet.CapturedLength);
        return new Frame2(this, packet, rawData, packet.GetTimestamp());
    }

    internal Packet ParseRecordHeader(FileStream packetFile, int currentPacketIndex, out byte[] rawHeader)
    {
        long startByte = packetFile.Position;
        //read in the header
        rawHeader = ReadBytes(packetFile, recordHeaderLength);
        //timestamp_sec is seconds after 1/1/1970 00:00 GMT (may have leap seconds in it), timestamp_usec is microseconds after timestamp_sec
        long timestampSec = BinaryHelpers.ReadUInt32(rawHeader, 0, IsLittleEndian);
        long timestampUsec = BinaryHelpers.ReadUInt32(rawHeader, 4, IsLittleEndian);
        // 100-nanosecond ticks: microseconds multiplied by 10. For example, 1 s and 5 µs gives
        // 10,000,050 ticks.
        long timestampTicks = (timestampSec * 1000000L + timestampUsec)*10L;
        DateTime nextStamp = BinaryHelpers.UnixEpoch.AddTicks(timestampTicks);

        //adjust the future estimated min time value or establish one if none is identified.
        DateTime effMinDate = GetTimeStart();
        // The first record sets both bounds of the time range.
        if (effMinDate.Equals(DateTime.MinValue))
        {
            SetTimeStart(nextStamp);
            SetTimeEnd(nextStamp);
        }
        else
        {
            // A timestamp may move outside the current range by at most AllowedTimeDeviation. A
            // bigger jump is treated as a corrupt header and throws with the record's byte offset.
            if (nextStamp < GetTimeStart())
            {
                if (nextStamp.Add(Frame2.AllowedTimeDeviation) < GetTimeStart())
                    throw new ErrorCodeException(startByte, "The value " + nextStamp);
                SetTimeStart(nextStamp);
            }
            if (nextStamp > GetTimeEnd())
            {
                if (nextStamp > GetTimeEnd().Add(Frame2.AllowedTimeDeviation))
                    throw new ErrorCodeException(startByte, "The value " + nextStamp);
                SetTimeEnd(nextStamp);
            }
            else
            {
                // This also rejects a record much older than the latest time seen, even when it is
                // still inside the range.
                if (nextStamp.Add(Frame2.AllowedTimeDeviation) < GetTimeEnd())
                    throw new ErrorCodeException(startByte, "The value " + nextStamp);
            }
        }

        //read in the length value and flag if it is insane
        uint lengthOfPacket = BinaryHelpers.ReadUInt32(rawHeader, 8, IsLittleEndian);
        uint declaredLength = BinaryHelpers.ReadUInt32(rawHeader, 12, IsLittleEndian);
        if (lengthOfPacket > maxPacketSize)
            throw new ErrorCodeException(startByte, "Length of actual packet is " + lengthOfPacket + " bytes, greater than the stated maximum of " + maxPacketSize);
        if (declaredLength > maxPacketSize)
            throw new ErrorCodeException(startByte, "Length of declared packet is " + declaredLength + " bytes, greater than the stated maximum of " + maxPacketSize);
        // The captured length may not exceed the original length on the wire.
        if (lengthOfPacket > declaredLength)
            throw new ErrorCodeException(startByte, "Length of actual packet is " + lengthOfPacket + " bytes, greater than the declared length " + declaredLength + StringResources.Lookup(520809398));
        return new Packet(this, startByte, currentPacketIndex, nextStamp, lengthOfPacket, declaredLength);
    }

    protected override long GetNextOffset(FileStream packetFile, long pos)
    {
        if (packetFile.Position != pos)
            packetFile.Position = pos;
        // A one-year margin around the observed time range separates plausible timestamps from
        // random data while resynchronising.
        TimeSpan offset = TimeSpan.FromDays(365.0);
        uint earliestTimestamp = BinaryHelpers.ToUnixSeconds(GetTimeStart().Subtract(offset));
        uint latestTimestamp = BinaryHelpers.ToUnixSeconds(GetTimeEnd().Add(offset));

        //try to scan in the file, but if you run into tragedy, then advance the file by a byte and try again.
        byte[] initial = ReadBytes(packetFile, 4);
        Queue<byte> timestamp = new Queue<byte>(initial);
        while (true)
        {
            // A 4-byte sliding window is read as a candidate timestamp, then moved forward one
            // byte at a time until a plausible header is found.
            uint scanned = BinaryHelpers.ReadUInt32(timestamp.ToArray(), 0, isLittleEndian);
            if ((scanned > earliestTimestamp) && (scanned < latestTimestamp))
            {
                byte[] rest = ReadBytes(packetFile, 12);

                uint capturedLength = BinaryHelpers.ReadUInt32(rest, 4, isLittleEndian);
                uint originalLength = BinaryHelpers.ReadUInt32(rest, 8, isLittleEndian);
                // A candidate is accepted only if its captured length is no more than its original
                // length and both are under maxPacketSize.
                if ((capturedLength <= originalLength) && (originalLength < maxPacketSize))
                    return pos;
            }

            //could match corrupted data, attempt the read one byte later
            if (packetFile.Position != pos + 4)
                packetFile.Position = pos + 4;
            int nextByte = packetFile.ReadByte();
            // End of file with no plausible header found returns -1.
            if (nextByte < 0)
                return -1;
            pos++;
            timestamp.Dequeue();
            timestamp.Enqueue((byte)nextByte);
        }
    }

    public override IEnumerable<IFrameSource> FrameSources
    {
        get
        {
            return new [] { this };
        }
    }

    public override int GetStartOffset()
    {
        return PcapHeaderLength;
    }

    public override bool IsCompressed
    {
        get { return false; }
    }

    public IList<string> FileNames
    {
        get
        {
            return new string[0];
        }
    }

    public long MaxFileLength
    {
        get { return 0; }
    }

    CaptureFile2 IFrameSource.GetCaptureFile()
    {
        return this;
    }

    internal const uint magicNumber = 2712847316u;
    private const uint maxPacketSize = 123456u;
    private const int PcapHeaderLength = 24;
    private const int recordHeaderLength = 16;

    private bool isLittleEndian;
    private int timeZoneOffset;
    private uint datalink;
}
