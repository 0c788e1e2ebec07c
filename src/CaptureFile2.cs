/*
 * Base for a capture file on disk. It keeps the file's info, an index, start and end times, a
 * sorted map of record offset ranges and a lazily computed MD5, while subclasses parse headers and
 * read frames. OpenFile turns a path or URL into a reader: it downloads a URL or decompresses a
 * compressed file into a temporary file, then calls itself again on the result and picks the
 * subclass from the first four bytes. MergeFlows gathers the offset ranges of the chosen flows per
 * input file, replays the matching packets through PacketPipeline instances and writes them to a
 * new pcap or pcapng file, which it then reopens. Every temporary file produced is added to
 * TempFiles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Represents a Packet-Capture (*.PCAP or *.PCAPNG) file on disk.
/// </summary>
public abstract partial class CaptureFile2 : IComparable<CaptureFile2>
{
	/// <summary>
	/// Position supplied by the caller of OpenFile and returned by GetIndex.
	/// </summary>
	private int index;
	private FileInfo fileInfo;
	protected long totalLength;
	protected string md5Hash;
	/// <summary>
	/// Offset ranges keyed by start offset, with the length as value. AddOffsetRange fills it, and
	/// like SortedList.Add it throws on a repeated start.
	/// </summary>
	protected SortedList<long, long> ranges;
	private DateTime timeStart;
	private DateTime timeEnd;

	public abstract int GetStartOffset();
	/// <summary>
	/// The header of the file's first record.
	/// </summary>
	public abstract Packet GetFirstPacket();
	protected abstract Frame2 ReadFrame(FileStream stream, int index);
	protected abstract long GetNextOffset(FileStream stream, long offset);

	/// <summary>
	/// Construct a new CaptureFile2 instance.
	/// </summary>
	/// <param name="fileName">The file name.</param>
	internal CaptureFile2(string fileName, int index = 0)
	{
		this.fileInfo = new FileInfo(fileName);
		this.index = index;
		// MinValue marks times not yet known.
		this.SetTimeStart(DateTime.MinValue);
		this.SetTimeEnd(DateTime.MinValue);
		this.ranges = new SortedList<long, long>();
	}

	public virtual bool IsPcapNg
	{
		get { return false; }
	}

	public virtual bool IsCompressed
	{
		get { return false; }
	}

	public virtual IEnumerable<IFrameSource> FrameSources
	{
		get { return new IFrameSource[0]; }
	}

	/// <summary>
	/// Temporary files created while downloading, decompressing or exporting captures.
	/// </summary>
	public static ConcurrentBag<string> TempFiles = new ConcurrentBag<string>();

	/// <summary>
	/// Opens a capture file, downloading or decompressing it to a temporary file first where needed.
	/// </summary>
	public static CaptureFile2 OpenFile(string file, int index, Action<string> showInformation)
	{
		// A well-formed URI that is not an existing local path is downloaded. The downloaded file
		// then exists locally, so the recursive call below goes straight to format detection.
		if (Uri.IsWellFormedUriString(file, UriKind.RelativeOrAbsolute) && !File.Exists(file))
		{
			string result = null;
			var uri = new Uri(file);

			if (showInformation != null)
			{
				showInformation(StringResources.Lookup(520810626) + file);
			}
			using (var client = new System.Net.WebClient())
			using (var stream = client.OpenRead(file))
			{
				string filename = client.ResponseHeaders[StringResources.Lookup(520810647)];
				string ext = null;
				// The name is taken from a response header when the header carries the looked-up
				// marker. The text after the marker is trimmed of quotes, spaces, tabs, semicolons
				// and invalid file-name characters.
				if (filename != null && filename.Contains(StringResources.Lookup(520810685)))
				{
					filename = filename.Substring(filename.IndexOf(StringResources.Lookup(520810685)) + 9).Trim(new char[] { '"', '\'', ' ', '\t', ';' }).Trim(Path.GetInvalidFileNameChars());
					ext = Path.GetExtension(filename);
					filename = Path.GetFileNameWithoutExtension(filename);
				}
				else filename = null;
				// Names shorter than two characters fall back to the URI path. If that is also too
				// short, the name is built from the hash of the original URI string.
				if (filename == null || filename.Length < 2)
				{
					filename = Path.GetFileNameWithoutExtension(uri.LocalPath);
					ext = Path.GetExtension(uri.LocalPath);
					if (filename == null || filename.Length < 2)
					{
						filename = StringResources.Lookup(520810701) + uri.OriginalString.GetHashCode().ToString(StringResources.Lookup(520810714));
					}
				}
				// An extension that contains neither looked-up substring is replaced by the
				// looked-up default extension.
				if (ext == null || ((!ext.Contains(StringResources.Lookup(520810705))) && (!ext.Contains(StringResources.Lookup(520810735)))))
				{
					ext = StringResources.Lookup(520810725);
				}

				result = Path.GetTempPath() + Path.DirectorySeparatorChar + filename + ext;

				// In some cases of tempoary file name collision we change target name by appending a number counter until success
				for (int i = 1; i < 100 && File.Exists(result); ++i)
				{
					result = Path.GetTempPath() + Path.DirectorySeparatorChar + filename + StringResources.Lookup(520814337) + i + StringResources.Lookup(520809398) + ext;
				}
				// If all 99 counters are taken, the last name is used and FileMode.Create
				// overwrites that file.
				using (var inputStream = new FileStream(result, FileMode.Create, FileAccess.Write, FileShare.Read))
				{
					stream.CopyTo(inputStream);
					inputStream.Close();
				}
				stream.Close();
			}
			if (result != null)
			{
				// Recorded so the downloaded copy is listed among the temporary files.
				TempFiles.Add(result);
			}
			return CaptureFile2.OpenFile(result, index, null);
		}

		// let's autodetect format
		byte[] magicBuf;
		uint magicBigEndian;
		uint magicLittleEndian;
		using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
		{
			try
			{
				// Reads exactly four bytes and decodes them in both byte orders, since a pcap
				// header may be written in either. A short or unreadable file surfaces as
				// InvalidDataException.
				magicBuf = ReadBytes(stream, 4);
				magicBigEndian = BinaryHelpers.ReadUInt32(magicBuf, 0, false);
				magicLittleEndian = BinaryHelpers.ReadUInt32(magicBuf, 0, true);
			}
			catch (Exception ex)
			{
				throw new InvalidDataException(StringResources.Lookup(520810737), ex);
			}
		}
		// The pcap magic is accepted in either byte order, while the pcapng section-header type is
		// compared only with the big-endian reading.
		if (PcapFileReader.magicNumber == magicLittleEndian)
		{
			return new PcapFileReader(file, index);
		}
		if (PcapFileReader.magicNumber == magicBigEndian)
		{
			return new PcapFileReader(file, index);
		}
		if ((uint)CaptureFile.RecordBlock.PcapNgBlockType.SectionHeader == magicBigEndian)
		{
			return new CaptureFile(file, index);
		}
		// A file whose first 16 bits, read big-endian, equal 8075 is decompressed with GZipStream
		// into a temporary file.
		if ((magicBigEndian >> 16) == 8075u)
		{
			var testName = new System.IO.FileInfo(file).Name;
			if (showInformation != null)
			{
				showInformation(StringResources.Lookup(520810518) + testName);
			}

			// Each suffix is stripped at most once, in array order and ignoring case. A further
			// trailing match of the first suffix then loses three characters, and a name lacking
			// the looked-up substring gets the default extension.
			var testExts = new string[] { StringResources.Lookup(520810553), StringResources.Lookup(520810725), StringResources.Lookup(520810551), StringResources.Lookup(520810572) };
			foreach (string ext in testExts)
			{
				if (testName.EndsWith(ext, StringComparison.CurrentCultureIgnoreCase))
				{
					testName = testName.Substring(0, testName.Length - ext.Length);
				}
			}
			var result = Path.GetTempPath() + Path.DirectorySeparatorChar + testName;
			if (result.EndsWith(StringResources.Lookup(520810553)))
			{
				result = result.Substring(0, result.Length - 3);
			}
			if (!result.Contains(StringResources.Lookup(520810705)))
			{
				result += StringResources.Lookup(520810725);
			}

			string tmpFileName = Path.GetFileNameWithoutExtension(result);
			string ext2 = Path.GetExtension(result);
			// Same counter scheme as for downloads, keeping the extension after the counter.
			for (int i = 1; i < 100 && File.Exists(result); ++i)
			{
				result = Path.GetTempPath() + Path.DirectorySeparatorChar + tmpFileName + StringResources.Lookup(520814337) + i + StringResources.Lookup(520809398) + ext2;
			}

			using (var inputStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 0x40000, FileOptions.SequentialScan))
			using (var gz = new System.IO.Compression.GZipStream(inputStream, System.IO.Compression.CompressionMode.Decompress, false))
			using (var uncompressed = new FileStream(result, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				gz.CopyTo(uncompressed);
				CaptureFile2.TempFiles.Add(result);
				uncompressed.Close();
			}
			// The decompressed file goes through the same detection, so a file compressed twice is
			// unwrapped again.
			return CaptureFile2.OpenFile(result, index, null);
		}
		throw new InvalidDataException(StringResources.Lookup(520810737));
	}

	/// <summary>
	/// Writes all frames of the given flows into a new capture file and opens it.
	/// </summary>
	/// <param name="flows">The flows whose frames are written.</param>
	/// <param name="outFilePath">Path to the output file, or null to generate a temporary file name.</param>
	/// <param name="stopProcessing">Returns true when the operation shall be cancelled.</param>
	/// <returns>The new capture file, or null if cancelled.</returns>
	public static CaptureFile2 MergeFlows(ICollection<ConnectionFlow> flows, string outFilePath, Func<bool> stopProcessing)
	{
		string outFile = outFilePath;
		int count = 0;
		// With no path given, a temporary name is built from the names of the source files and an
		// XOR of the flows' endpoint hash codes.
		if (outFile == null)
		{
			var extra = new SortedSet<string>();
			foreach (ConnectionFlow con in flows)
			{
				foreach (CaptureFile2 file in con.GetSegments().Keys)
				{
					if (!extra.Contains(file.GetFileInfo().Name))
					{
						extra.Add(file.GetFileInfo().Name);
					}
				}
				// XOR makes the value independent of flow order, but two equal endpoint hashes
				// cancel out.
				count ^= con.GetEndpoints().GetHashCode();
			}
			// Common prefix of the sorted source names. Looked-up trailing parts are stripped,
			// each at most once and in array order. The result is then cut to 16 characters, and
			// trailing dots, spaces and underscores are removed.
			string fileExtraPart = BinaryHelpers.CommonPrefix(extra);
			string[] trailingParts = new string[]
			{
				StringResources.Lookup(520810585),
				StringResources.Lookup(520810705),
				StringResources.Lookup(520810582),
				StringResources.Lookup(520810604),
				StringResources.Lookup(520810618),
				StringResources.Lookup(520810613),
				StringResources.Lookup(520810882)
			};
			foreach (string trailingPart in trailingParts)
			{
				if (fileExtraPart.EndsWith(trailingPart, StringComparison.InvariantCultureIgnoreCase))
				{
					fileExtraPart = fileExtraPart.Substring(0, fileExtraPart.Length - trailingPart.Length);
				}
			}
			fileExtraPart = fileExtraPart.Length > 16 ? fileExtraPart.Substring(0, 16) : fileExtraPart;
			fileExtraPart = fileExtraPart.TrimEnd('.', ' ', '_');
			string extraSuffix = count.ToString(StringResources.Lookup(520810714));
			if (fileExtraPart.Length > 0)
			{
				extraSuffix = StringResources.Lookup(520810898) + extraSuffix;
			}
			outFile = Path.GetTempPath() + Path.DirectorySeparatorChar + fileExtraPart + extraSuffix + StringResources.Lookup(520810725);
			// A name counts as free only if neither it nor its name with the looked-up suffix
			// exists; up to 99 counters are tried.
			for (int i = 1; i < 100 && (File.Exists(outFile) || File.Exists(outFile + StringResources.Lookup(520810917))); ++i)
			{
				outFile = Path.GetTempPath() + Path.DirectorySeparatorChar + fileExtraPart + extraSuffix + StringResources.Lookup(520814337) + i + StringResources.Lookup(520810922);
			}
		}

		// Offset ranges of each input file that hold frames of the flows
		SortedList<CaptureFile2, SortedList<long, long>> fileMapping = new SortedList<CaptureFile2, SortedList<long, long>>();

		// The default is false and the one group's match result is true, so only packets of listed
		// endpoints pass.
		var filter = new GroupFilter(false);
		var measurePacketFilter = new SortedItemGroup<Connection>(true);
		filter.AddGroup(measurePacketFilter);
		var dataLinkTypes = new SortedSet<PcapFileHandler.PcapFrame.DataLinkTypeEnum>();
		int microsecondCount = 0;
		int nanosecondCount = 0;

		foreach (ConnectionFlow connection in flows)
		{
			measurePacketFilter.AddItem(connection.GetEndpoints());
			foreach (CaptureFile2 file in connection.GetSegments().Keys)
			{
				ConnectionFlow.FlowFileStats extracted = connection.GetSegments()[file];

				foreach (IFrameSource frame in extracted.GetFrameSources())
				{
					if (!dataLinkTypes.Contains(frame.DataLinkType))
					{
						dataLinkTypes.Add(frame.DataLinkType);
					}
					// Precision votes are weighted by the flow's packet count, split evenly across
					// its frame sources with integer division: 10 packets over 3 sources adds 3
					// per source.
					if (frame.UsesNanoseconds)
					{
						nanosecondCount += connection.GetPacketCount() / extracted.GetFrameSources().Count;
					}
					else
					{
						microsecondCount += connection.GetPacketCount() / extracted.GetFrameSources().Count;
					}
				}

				SortedList<long, long> tcpDict;
				if (!fileMapping.ContainsKey(file))
				{
					tcpDict = new SortedList<long, long>();
					fileMapping.Add(file, tcpDict);
				}
				else
				{
					tcpDict = fileMapping[file];
				}
				// Per input file, maps the first packet's byte offset to the furthest last-packet
				// offset. A repeated start keeps the larger end, e.g. {100→500} plus (100, 800)
				// becomes {100→800}.
				long start = extracted.GetFirstPacket().ByteOffset();
				long end = extracted.GetLastPacket().ByteOffset();
				if (tcpDict.ContainsKey(start))
				{
					if (tcpDict[start] < end)
					{
						tcpDict[start] = end;
					}
				}
				else
				{
					tcpDict.Add(start, end);
				}
			}
		}

		// Nanoseconds win only by a strict majority; a tie writes microseconds.
		bool useNanoseconds = false;
		if (nanosecondCount > microsecondCount)
		{
			useNanoseconds = true;
		}

		var loadMappers = new List<PacketPipeline>();
		foreach (var inputFile in fileMapping.Keys)
		{
			SortedList<long, long> offsets = fileMapping[inputFile];
			// One pipeline per input file, each reading only its mapped ranges through the shared
			// filter.
			loadMappers.Add(new PacketPipeline(inputFile, filter, offsets));
		}
		// Cancellation is checked once, before the output file is created.
		if (stopProcessing != null && stopProcessing()) return null;

		// outFile is passed by ref because OpenWriter hands it on to PcapNgWriter by ref. The name
		// added to TempFiles below is the one after that call.
		PcapFileHandler.IFrameWriter fw = OpenWriter(ref outFile, dataLinkTypes, useNanoseconds);
		try
		{
			CaptureFile2.TempFiles.Add(outFile);

			// Interface indices follow the sorted order of the data link types, starting at 0.
			var DltToIndex = new Dictionary<PcapFileHandler.PcapFrame.DataLinkTypeEnum, uint>();
			foreach (PcapFileHandler.PcapFrame.DataLinkTypeEnum dlt in dataLinkTypes)
			{
				DltToIndex.Add(dlt, (uint)DltToIndex.Count);
			}

			foreach (CapturedPacket packet in BinaryHelpers.EnumeratePackets(loadMappers, 1024, null))
			{
				// Record headers are built little-endian, the order the writers are opened in.
				fw.WriteFrame(packet.GetFrame().ToByteArray(useNanoseconds, fw.OutputIsPcapNg, DltToIndex[packet.GetPacket().GetSource().DataLinkType]), packet.GetFrame().GetData(), true);
			}
		}
		finally
		{
			// The writer is disposed before the file is reopened, even when writing throws.
			if (fw != null) fw.Dispose();
		}
		// The merged file is reopened through format detection rather than returned from the
		// writer.
		return CaptureFile2.OpenFile(outFile, 0, null);
	}

	private static PcapFileHandler.IFrameWriter OpenWriter(ref string outFile, ISet<PcapFileHandler.PcapFrame.DataLinkTypeEnum> listOfDLTs, bool useNanoseconds)
	{
		const int bufSize = 0x100000;
		// A single data link type fits a classic pcap file; more than one needs pcapng.
		if (listOfDLTs.Count == 1)
		{
			return new PcapFileHandler.PcapFileWriter(outFile, listOfDLTs.ElementAt(0), FileMode.Create, bufSize, useNanoseconds);
		}
		return new PcapNgWriter(ref outFile, FileMode.Create, bufSize, true, listOfDLTs);
	}

	public static byte[] ReadBytes(FileStream inStream, int countBytes)
	{
		byte[] buffer = new byte[countBytes];
		ReadFully(inStream, buffer, 0, countBytes);
		return buffer;
	}

	/*
	 * Should be used where we prefer a blocking call instead of exception IOException("Network file system is not responding").
	 */
	public static int ReadFully(FileStream inStream, byte[] buffer, int offset, int maxCount)
	{
		// Retries short reads with sleeps of 21 ms, then 22 ms, up to 201 ms: about 20 s in total
		// over 181 retries before it throws. A seekable stream already at its end throws
		// IndexOutOfRangeException at once instead of waiting.
		int countBytes = inStream.Read(buffer, offset, maxCount);
		int timeout = 20;
		while (countBytes < maxCount)
		{
			if (inStream.CanSeek && inStream.Position >= inStream.Length)
			{
				throw new IndexOutOfRangeException(StringResources.Lookup(520810940));
			}

			if (timeout++ > 200)
			{
				throw new Exception(StringResources.Lookup(520810968));
			}

			System.Threading.Thread.Sleep(timeout);
			countBytes += inStream.Read(buffer, offset + countBytes, maxCount - countBytes);
		}
		return countBytes;
	}

	public int GetIndex()
	{
		return index;
	}

	/// <summary>
	/// The regular System.IO.FileInfo.
	/// </summary>
	public FileInfo GetFileInfo()
	{
		return fileInfo;
	}

	public DateTime GetTimeStart()
	{
		return timeStart;
	}
	public void SetTimeStart(DateTime timeStart)
	{
		this.timeStart = timeStart;
	}
	public DateTime GetTimeEnd()
	{
		return timeEnd;
	}
	public void SetTimeEnd(DateTime timeEnd)
	{
		this.timeEnd = timeEnd;
	}

	public long GetTotalLength()
	{
		return totalLength;
	}

	/// <summary>
	/// The MD5 hash of the file acts as a unique identifier for it.
	/// </summary>
	public string GetMd5Hash()
	{
		// Computed on the first call over the whole file through the buffered sequential stream,
		// then cached. Each byte is formatted with the looked-up format string.
		if (this.md5Hash == null)
		{
			using (var md5 = MD5.Create())
			using (FileStream stream = OpenStream(true))
			{
				byte[] data = md5.ComputeHash(stream);
				var sBuilder = new StringBuilder();

				for (int i = 0; i < data.Length; i++)
				{
					sBuilder.Append(data[i].ToString(StringResources.Lookup(520813634)));
				}
				this.md5Hash = sBuilder.ToString();
			}
		}
		return this.md5Hash;
	}

	public SortedList<long, long> GetOffsets()
	{
		return ranges;
	}

	/// <summary>
	/// Returns all packets in this capture file.
	/// </summary>
	public IEnumerable<Frame2> GetFrames()
	{
		SortedList<long, long> startEnd = new SortedList<long, long>();
		// A single range from the first record's offset to long.MaxValue covers the whole file.
		startEnd.Add((long)GetStartOffset(), long.MaxValue);
		return this.EnumerateFrames(startEnd);
	}

	public int CompareTo(CaptureFile2 other)
	{
		// Ordering by full path lets CaptureFile2 serve as a sorted key, as in MergeFlows;
		// GetHashCode uses the same path.
		return this.GetFileInfo().FullName.CompareTo(other.GetFileInfo().FullName);
	}

	protected FileStream OpenStream(bool enableCache)
	{
		// With caching, a 64 KiB buffer and a sequential-scan hint are used; otherwise
		// FileInfo.OpenRead with default settings.
		if (enableCache)
		{
			return new FileStream(
				fileInfo.FullName,
				FileMode.Open,
				FileAccess.Read,
				FileShare.Read,
				0x10000,
				FileOptions.SequentialScan);
		}
		else
		{
			return fileInfo.OpenRead();
		}
	}

	protected void AddOffsetRange(long start, long length)
	{
		ranges.Add(start, length);
	}

	public override int GetHashCode()
	{
		return fileInfo.FullName.GetHashCode();
	}
}
