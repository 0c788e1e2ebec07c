/*
 * Merges the packets of several capture files into one stream ordered by timestamp, using one
 * filtered pipeline per file, and sums the files' time ranges and sizes.
 */
using System;
using System.Collections.Generic;

public sealed class CaptureSet : CaptureSetBase, IDisposable
{
	private ICollection<CaptureFile2> captures;

	private IFrameFilter filter;
	/// <summary>
	/// Packets yielded by SortedPackets so far; it grows with every enumeration and is not reset.
	/// </summary>
	private int count;
	private int limit;

	public CaptureSet(ICollection<CaptureFile2> captures, IFrameFilter filter)
	{
		this.captures = captures;
		this.filter = filter;
	}

	public ICollection<CaptureFile2> GetCaptures()
	{
		return captures;
	}

	public DateTime EarliestStart()
	{
		// MaxValue comes back when no capture has a start set; MinValue starts count as unset and
		// are skipped.
		DateTime dateTime = DateTime.MaxValue;
		foreach (CaptureFile2 capture in captures)
		{
			if (capture.GetTimeStart() < dateTime && capture.GetTimeStart() > DateTime.MinValue)
			{
				dateTime = capture.GetTimeStart();
			}
		}
		return dateTime;
	}

	public DateTime LatestEnd()
	{
		// Mirrors EarliestStart: MinValue comes back when no end is set, and MaxValue ends are
		// skipped.
		DateTime dateTime = DateTime.MinValue;
		foreach (CaptureFile2 capture in captures)
		{
			if (capture.GetTimeEnd() > dateTime && capture.GetTimeEnd() < DateTime.MaxValue)
			{
				dateTime = capture.GetTimeEnd();
			}
		}
		return dateTime;
	}

	public int Count
	{
		get
		{
			return count;
		}
	}

	public int GetCount()
	{
		return count;
	}

	/// <summary>
	/// The packets of all captures, each capture read through its own pipeline with this set's
	/// filter, the earliest timestamp first.
	/// </summary>
	public IEnumerable<CapturedPacket> SortedPackets
	{
		get
		{
			// Pipelines are created only when enumeration starts, and the finally block disposes
			// them when it ends or when the enumerator is disposed early.
			var pipelines = new List<PacketPipeline>();
			foreach (CaptureFile2 capture in captures)
			{
				pipelines.Add(new PacketPipeline(capture, filter));
			}
			try
			{
				PacketPipeline earliest;
				// With no current pipeline, every pipeline is compared; the loop ends once all are
				// empty.
				while ((earliest = FindEarliestOther(pipelines, null).Value) != null)
				{
					count++;
					yield return earliest.ReadNextInOrder();
				}
			}
			finally
			{
				foreach (PacketPipeline pipeline in pipelines)
				{
					pipeline.Dispose();
				}
			}
		}
	}

	public int Limit
	{
		get
		{
			return limit;
		}
	}

	public long TotalSize()
	{
		long total = 0L;
		foreach (CaptureFile2 capture in captures)
		{
			// Sums the file lengths on disk.
			total += capture.GetFileInfo().Length;
		}
		return total;
	}

	public long TotalBytesRead()
	{
		long total = 0L;
		foreach (CaptureFile2 capture in captures)
		{
			total += capture.GetTotalLength();
		}
		return total;
	}

	/// <summary>
	/// Returns DateTime.MaxValue and a null pipeline when no other pipeline has a packet;
	/// DequeueNextPacket stores the packet it inspects back, so the next read returns it again.
	/// </summary>
	private KeyValuePair<DateTime, PacketPipeline> FindEarliestOther(ICollection<PacketPipeline> pipelines, PacketPipeline currentPipeline)
	{
		DateTime earliestTime = DateTime.MaxValue;
		PacketPipeline earliest = null;
		foreach (PacketPipeline pipeline in pipelines)
		{
			if (pipeline != currentPipeline)
			{
				CapturedPacket current = pipeline.DequeueNextPacket();
				if (current != null)
				{
					DateTime time = current.GetFrame().GetPacket().GetTimestamp();
					// Strict less-than keeps the first pipeline in collection order when
					// timestamps are equal.
					if (time < earliestTime)
					{
						earliestTime = time;
						earliest = pipeline;
					}
				}
			}
		}
		return new KeyValuePair<DateTime, PacketPipeline>(earliestTime, earliest);
	}

	public void Dispose()
	{
	}
}
