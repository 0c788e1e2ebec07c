using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

internal sealed class BinaryHelpers
{
    #region fields
    public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    #endregion

    #region methods
    /// <summary>
    /// Attempts to read a 4-byte unsigned integer starting at the specified offset from a list of bytes
    /// </summary>
    public static uint ReadUInt32(IEnumerable<byte> data, int offset, bool littleEndian)
    {
        // If fewer than 4 bytes remain after offset, BitConverter throws ArgumentException.
        byte[] bytes = data.Skip(offset).Take(4).ToArray();

        // Reverses only when the requested byte order differs from the machine's, so the same
        // bytes decode the same way on any host.
        if (littleEndian != BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return BitConverter.ToUInt32(bytes, 0);
    }

    /// <summary>
    /// Attempts to read a 2-byte unsigned integer starting at the specified offset from a list of bytes
    /// </summary>
    public static ushort ReadUInt16(IEnumerable<byte> data, int offset, bool littleEndian)
    {
        // If fewer than 2 bytes remain after offset, BitConverter throws ArgumentException.
        byte[] bytes = data.Skip(offset).Take(2).ToArray();

        if (littleEndian != BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return BitConverter.ToUInt16(bytes, 0);
    }

    /// <summary>
    /// Converts a datetime into a 4-byte number since 1/1/1970 UTC
    /// </summary>
    public static uint ToUnixSeconds(DateTime time)
    {
        // Fractional seconds are truncated. Times before 1970 are negative, and their cast to uint
        // does not hold a meaningful value.
        return (uint)time.Subtract(UnixEpoch).TotalSeconds;
    }

    /// <summary>
    /// XOR of each byte shifted by (index*8) mod 25, giving shifts 0, 8, 16, 24, 7, 15, ...; an
    /// empty list gives 0.
    /// </summary>
    public static int ComputeChecksum(IList<byte> data)
    {
        var checksum = 0;
        for (var index = 0; index < data.Count; index++)
        {
            // From index 4 on, the shift is 7 instead of 32, so later bytes are spread over the
            // bits instead of all landing on the same ones.
            checksum ^= data[index] << ((index * 8) % 25);
        }
        return checksum;
    }

    /// <summary>
    /// Longest prefix shared by all strings. An empty set throws at ElementAt(0), and a null
    /// element throws when its Length is read.
    /// </summary>
    public static string CommonPrefix(ISet<string> values)
    {
        var shortest = int.MaxValue;
        foreach (var value in values)
        {
            if (value.Length < shortest)
            {
                shortest = value.Length;
            }
        }

        // Compares each position against the first element in enumeration order and stops at the
        // first mismatch.
        for (var position = 0; position < shortest; position++)
        {
            for (var other = 1; other < values.Count; other++)
            {
                if (values.ElementAt(other)[position] != values.ElementAt(0)[position])
                {
                    return values.ElementAt(0).Substring(0, position);
                }
            }
        }

        // No mismatch found, so the shortest length is the prefix: for {"abc","ab"} the result is
        // "ab".
        return values.ElementAt(0).Substring(0, shortest);
    }

    /// <summary>
    /// Counts the number of high bits in an integer
    /// </summary>
    public static int CountSetBits(int value)
    {
        var count = 0;
        // value & (value-1) clears the lowest set bit, so the loop runs once per set bit; a
        // negative value counts its sign bit too.
        for (; value != 0; value &= value - 1)
        {
            count++;
        }
        return count;
    }

    /// <summary>
    /// This function attempts to find a tag of a specific type on the tool strip holding the item, or on its parents
    /// </summary>
    /// <typeparam name="T">generic type parameter</typeparam>
    /// <param name="item">a tool strip item whose containing tool strip is searched</param>
    /// <param name="result">is set to the Tag of this tool strip if it holds a tag of the corresponding type, the fallback otherwise</param>
    /// <param name="fallback">the value of result if there is no good tag found</param>
    public static void FindTagFromToolStripItem<T>(ToolStripItem item, out T result, T fallback) where T : class
    {
        // A null item throws here; an item with no parent strip gives the fallback.
        FindTagInToolStrip<T>(item.GetCurrentParent(), out result, fallback);
    }

    /// <summary>
    /// This function attempts to find a tag of a specific type on the tool strip, or on its parent tool strips
    /// </summary>
    /// <typeparam name="T">the tag's type</typeparam>
    /// <param name="toolStrip">the tool strip that we want to look at</param>
    /// <param name="result">the returned search result</param>
    /// <param name="fallback">this is what is set as result if the search fails</param>
    public static void FindTagInToolStrip<T>(ToolStrip toolStrip, out T result, T fallback) where T : class
    {
        if (toolStrip == null)
        {
            result = fallback;
        }
        else if (toolStrip.Tag != null && toolStrip.Tag is T)
        {
            result = toolStrip.Tag as T;
        }
        else if (toolStrip.Parent is ToolStrip)
        {
            // Walks up only while the parent is also a tool strip; any other parent ends the
            // search with the fallback.
            FindTagInToolStrip<T>((ToolStrip)toolStrip.Parent, out result, fallback);
        }
        else
        {
            result = fallback;
        }
    }

    /// <summary>
    /// This function attempts to find a tag of a specific type on the control, or on its parent, or on its parents
    /// </summary>
    /// <typeparam name="T">the tag's type</typeparam>
    /// <param name="control">the control that we want to look at</param>
    /// <param name="result">the tag found, the fallback otherwise</param>
    /// <param name="fallback">this is what is set as result if no matching tag is found</param>
    public static void FindTagInControl<T>(Control control, out T result, T fallback) where T : class
    {
        if (control == null)
        {
            result = fallback;
        }
        else if (control.Tag != null && control.Tag is T)
        {
            result = control.Tag as T;
        }
        else if (control.Parent != null)
        {
            // Walks every parent up to the top level, so the nearest matching tag wins.
            FindTagInControl<T>(control.Parent, out result, fallback);
        }
        else
        {
            result = fallback;
        }
    }

    /// <summary>
    /// Merges the packets of the given pipelines, returning them in chunks of at most the given size
    /// </summary>
    /// <param name="pipelines">the pipelines to read data from</param>
    /// <param name="maxLength">the max number of bytes</param>
    /// <param name="keepReading">the reading goes on while this returns true</param>
    public static IEnumerable<CapturedPacket> EnumeratePackets(IList<PacketPipeline> pipelines, int maxLength, Func<bool> keepReading)
    {
        // The queue holds the pipelines that may still have packets.
        using (PriorityQueue<PacketPipeline> queue = new PriorityQueue<PacketPipeline>(pipelines.Count))
        {
            foreach (var pipeline in pipelines)
            {
                queue.Enqueue(pipeline);
            }

            // A null keepReading means read until every reader is finished.
            while (queue.Count > 0 && (keepReading == null || keepReading()))
            {
                PacketPipeline reader = null;
                CapturedPacket chunk = null;

                try
                {
                    reader = queue.Dequeue();
                    var packet = reader.ReadNextInOrder();
                    // A finished pipeline is not queued again.
                    if (packet != null)
                    {
                        // One chunk per packet, its payload cut to maxLength.
                        chunk = packet.GetPayloadLength() > maxLength ? packet.CutPayload(maxLength) : packet;

                        // Puts the reader back in the queue after every chunk, so readers take
                        // turns according to the queue's ordering.
                        queue.Enqueue(reader);
                    }
                }
                catch (Exception ex)
                {
                    chunk = null;
                    // If Dequeue itself threw, reader is still null and building this message
                    // throws a NullReferenceException.
                    Trace.TraceError("Error reading a packet: " + ex.ToString() + " at " + ex.StackTrace.ToString() + ", was " + reader.ToString());
                }

                if (chunk != null)
                {
                    yield return chunk;
                }
            }
        }
    }
    #endregion
}
