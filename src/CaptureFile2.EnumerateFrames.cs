/*
 * Yields the frames that start inside the given inclusive offset ranges, numbered from 1, reading
 * one stream for the whole walk. Ranges are visited in key order. If a range starts behind the
 * current position, the stream is not moved back and reading simply continues. Stretches that fail
 * to parse are recorded through AddOffsetRange and stepped over.
 */
using PacketParser;
using PacketParser.Packets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public abstract partial class CaptureFile2 : IComparable<CaptureFile2>
{
	public IEnumerable<Frame2> EnumerateFrames(SortedList<long, long> offsetRanges)
	{
		int rangeIndex = 0;
		using (FileStream stream = this.OpenStream(true))
		{
			int frameNumber = 0;
			while (stream.Position < stream.Length && rangeIndex < offsetRanges.Count)
			{
				long rangeStart = offsetRanges.Keys[rangeIndex];
				long rangeEnd = offsetRanges[rangeStart];
				// Only moves forward, so overlapping ranges never re-yield frames already read.
				if (stream.Position < rangeStart)
				{
					stream.Position = rangeStart;
				}
				while (stream.Position < stream.Length && stream.Position <= rangeEnd)
				{
					this.totalLength = stream.Position;
					// A stretch stored at this exact offset is jumped over by its stored length
					// instead of being parsed.
					if (this.ranges.Count > 0 && this.ranges.ContainsKey(stream.Position))
					{
						stream.Position += this.ranges[stream.Position];
						continue;
					}
					Frame2 frame = null;
					try
					{
						frame = this.ReadFrame(stream, frameNumber + 1);
					}
					catch (IndexOutOfRangeException)
					{
						// This ends only the current range; the outer loop then moves on to the
						// next one.
						break;
					}
					catch (ErrorCodeException ex)
					{
						// The search starts one byte past the failed offset so it cannot land on
						// the same spot. For example, a failure at 1000 with the next frame at
						// 1200 records offset 1000 with length 200 and resumes at 1200. A result
						// of -1 records the rest of the file and ends the walk.
						long nextOffset = this.GetNextOffset(stream, ex.GetOffset() + 1L);
						if (nextOffset < 0L)
						{
							stream.Position = stream.Length;
							this.AddOffsetRange(ex.GetOffset(), stream.Length - ex.GetOffset());
						}
						else
						{
							stream.Position = nextOffset;
							this.AddOffsetRange(ex.GetOffset(), nextOffset - ex.GetOffset());
						}
					}
					if (frame != null)
					{
						// Only frames that were read take a number, so the numbers have no gaps.
						frameNumber++;
						yield return frame;
					}
				}
				rangeIndex++;
			}
		}
	}
}
