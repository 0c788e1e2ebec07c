using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Reads frames from a capture file in a background task, parses them in parallel and returns them in frame order.
/// </summary>
public sealed partial class PacketPipeline : IComparable<PacketPipeline>, CaptureSetBase, IDisposable
{
    public PacketPipeline(string path) : this(CaptureFile2.OpenFile(path, 0, null))
    {
    }

    public PacketPipeline(CaptureFile2 file) : this(file, new GroupFilter(true))
    {
    }

    public PacketPipeline(CaptureFile2 file, IFrameFilter filter) : this(file, filter, null)
    {
    }

    public PacketPipeline(CaptureFile2 file, IFrameFilter filter, SortedList<long, long> timeIndex)
    {
        // Bundles the file, time index and owning pipeline so the background read task has what it
        // needs without touching the pipeline's other fields.
        PipelineState state = new PipelineState();
        state.Source = file;
        state.TimeIndex = timeIndex;
        state.Pipeline = this;
        source = state.Source;
        this.filter = filter;
        readyPackets = new Queue<CapturedPacket>();
        isRunning = true;
        orderedPackets = new SortedList<int, CapturedPacket>();
        nextFrameNumber = 1;
        pendingFrames = new Queue<Frame2>();
        batchSizes = new List<int>();
        // The read task fills pendingFrames while the dispatch task below drains it, so the file
        // is read at the same time as earlier frames are parsed.
        producerTask = Task.Factory.StartNew(state.ReadSourceFrames);
        consumerTask = Task.Factory.StartNew(DispatchBatches);
    }

    public CaptureFile2 Source()
    {
        return source;
    }

    public int PendingCount
    {
        get { return pendingCount; }
    }

    public int ProcessedCount
    {
        get { return processedCount; }
    }

    public int GetCount()
    {
        return processedCount;
    }

    /// <summary>
    /// Waits for the processing task to finish and returns the number of packets handled in each parallel block.
    /// </summary>
    /// <returns></returns>
    public List<int> GetBatchSizes()
    {
        // Waiting first guarantees the list is complete and no longer being appended to by the
        // dispatch task.
        if (!consumerTask.IsCompleted)
            consumerTask.Wait();
        return batchSizes;
    }

    public CapturedPacket DequeueNextPacket()
    {
        CapturedPacket next = ReadNextInOrder();
        StoreOrdered(next);
        return next;
    }

    /// <summary>
    /// Enqueues a single packet into frame-order.
    /// </summary>
    /// <param name="item"></param>
    public void StoreOrdered(CapturedPacket item)
    {
        if (item != null)
        {
            // SortedList.Add throws on a duplicate key, so the same frame number must not be
            // stored twice.
            orderedPackets.Add(item.GetParsedFrame().FrameNumber, item);
            nextFrameNumber = item.GetParsedFrame().FrameNumber;
        }
    }

    /// <summary>
    /// dequeues a singe packet into frame order
    /// </summary>
    /// <returns></returns>
    public CapturedPacket ReadNextInOrder()
    {
        CapturedPacket packet;
        // The loop keeps running after dispatch ends until both queues are empty, so packets
        // already parsed are still handed out before null signals the end.
        while (!consumerTask.IsCompleted || (readyPackets.Count > 0 || orderedPackets.Count > 0))
        {
            // Once dispatch has ended, a frame missing from the held ones (filtered out) can no
            // longer arrive, so the lowest held frame is the next one.
            if (consumerTask.IsCompleted && readyPackets.Count == 0 && orderedPackets.Count > 0 && orderedPackets.Keys[0] > nextFrameNumber)
                nextFrameNumber = orderedPackets.Keys[0];
            // Keys[0] is the smallest held frame number; once it is at or below nextFrameNumber
            // the expected frame can be taken from the sorted list.
            if ((orderedPackets.Count > 0) && (orderedPackets.Keys[0] <= nextFrameNumber))
            {
                packet = orderedPackets[nextFrameNumber];
                orderedPackets.Remove(nextFrameNumber);
                nextFrameNumber++;
                return packet;
            }

            if (readyPackets.Count == 0)
            {
                lock (readyPackets)
                {
                    // Checking again under the lock avoids waiting when a packet arrived between
                    // the unlocked check and taking the lock; the 500 ms timeout makes the loop
                    // re-examine the task state even if no pulse comes.
                    if (readyPackets.Count == 0)
                        Monitor.Wait(readyPackets, 500);
                }
            }

            if (readyPackets.Count > 0)
            {
                lock (readyPackets)
                {
                    packet = readyPackets.Dequeue();
                    // The count has just fallen below the 3000 limit the dispatch task waits on,
                    // so this wakes it to resume parsing.
                    if (readyPackets.Count == 2999)
                        Monitor.PulseAll(readyPackets);
                }

                // Packets at or below the expected number go straight out. Once 3000 are held for
                // reordering, packets are released as they arrive so the sorted list cannot grow
                // without bound.
                if (packet.GetParsedFrame().FrameNumber <= nextFrameNumber || orderedPackets.Count >= 3000)
                {
                    nextFrameNumber++;
                    return packet;
                }

                // With group filtering, gaps in frame numbers are expected. Jumping the counter
                // past this frame keeps the next lookup from waiting for frames that were filtered
                // out.
                if ((filter != null) && filter.HasGroups())
                {
                    nextFrameNumber = packet.GetParsedFrame().FrameNumber + 1;
                    return packet;
                }
                orderedPackets.Add(packet.GetParsedFrame().FrameNumber, packet);
            }
        }

        return null;
    }

    public void Dispose()
    {
        isRunning = false;
        // Pulsing both monitors wakes any task blocked in Monitor.Wait so it sees isRunning is
        // false and returns without waiting out its timeout.
        lock (pendingFrames)
        {
            Monitor.PulseAll(pendingFrames);
        }
        lock (readyPackets)
        {
            Monitor.PulseAll(readyPackets);
        }
        // A task may only be disposed once it has ended; WaitAny does not throw for a faulted one.
        Task.WaitAny(Task.WhenAll(producerTask, consumerTask));
        producerTask.Dispose();
        consumerTask.Dispose();
    }

    public int CompareTo(PacketPipeline other)
    {
        if (ReferenceEquals(this, other))
            return 0;
        // Pipelines on different files order by their files; pipelines sharing a file fall back to
        // hash codes, which are not guaranteed unique.
        if (!ReferenceEquals(Source(), other.Source()))
            return Source().CompareTo(other.Source());
        return GetHashCode().CompareTo(other.GetHashCode());
        
    }

    /// <summary>
    /// Takes the frames read from the source in blocks, parses and filters them in parallel and enqueues them for 
    /// delivery in frame order.
    /// </summary>
    private void DispatchBatches()
    {
        // The loop ends when disposed, or when the read task has finished and every frame it
        // queued has been dispatched.
        while (isRunning && (!producerTask.IsCompleted || pendingFrames.Count > 0))
        {
            if (pendingFrames.Count == 0)
            {
                lock (pendingFrames)
                {
                    if (pendingFrames.Count == 0)
                        Monitor.Wait(pendingFrames, 500);
                }
            }
            if (!isRunning)
                return;
            // This is backpressure: parsing pauses while 3000 or more packets are waiting to be
            // consumed.
            if (readyPackets.Count >= 3000)
            {
                lock (readyPackets)
                {
                    if (readyPackets.Count >= 3000)
                        Monitor.Wait(readyPackets, 500);
                }
            }
            if (!isRunning)
                return;
            if ((pendingFrames.Count > 0) && (readyPackets.Count < 3000))
            {
                List<Frame2> items = new List<Frame2>();
                lock (pendingFrames)
                {
                    // The whole queue is drained into one batch. Crossing parallelQueueDepth - 1
                    // wakes a read task that may be blocked on a full queue.
                    while (pendingFrames.Count > 0)
                    {
                        items.Add(pendingFrames.Dequeue());
                        if (pendingFrames.Count == (parallelQueueDepth - 1))
                            Monitor.PulseAll(pendingFrames);
                    }
                }

                batchSizes.Add(items.Count);
                // Frames in a batch are parsed concurrently, so packets reach readyPackets in no
                // fixed order; ReadNextInOrder restores frame order. With group filtering it hands
                // packets out as they come, so such a batch is converted in order instead.
                if ((filter != null) && filter.HasGroups())
                    items.ForEach(ConvertFrame);
                else
                    Parallel.ForEach(items, ConvertFrame);
                Interlocked.Add(ref processedCount, items.Count);
            }
        }
    }

    private void ConvertFrame(Frame2 frame)
    {
        PacketParser.Frame parsedFrame = new PacketParser.Frame(frame.GetData(), frame.GetTimestamp(),
            PacketParser.Packets.PacketFactory.GetPacketType(frame.GetPacket().GetSource().DataLinkType), 
            frame.GetPacket().GetIndex(), false, true);
        CapturedPacket packet = new CapturedPacket(frame, parsedFrame);
        if (filter == null || filter.MatchesEndpoint(packet.GetConnection()))
        {
            lock (readyPackets)
            {
                readyPackets.Enqueue(packet);
                // Only the move from empty to one item needs a pulse, because the reader waits
                // only while the queue is empty.
                if (readyPackets.Count == 1)
                    Monitor.PulseAll(readyPackets);
            }
        }
    }

    private sealed partial class PipelineState
    {
        public PacketPipeline Pipeline;
        public CaptureFile2 Source;
        public SortedList<long, long> TimeIndex;

        /// <summary>
        /// Reads the frames of the time index's ranges, or of the whole file without one, into the
        /// pipeline's pending queue, waiting while it holds parallelQueueDepth frames. Stops when
        /// the pipeline is disposed.
        /// </summary>
        public void ReadSourceFrames()
        {
            IEnumerable<Frame2> frames = TimeIndex != null ? Source.EnumerateFrames(TimeIndex) : Source.GetFrames();
            Queue<Frame2> pending = Pipeline.pendingFrames;
            foreach (Frame2 frame in frames)
            {
                lock (pending)
                {
                    while (Pipeline.isRunning && pending.Count >= parallelQueueDepth)
                        Monitor.Wait(pending, 500);
                    if (!Pipeline.isRunning)
                        return;
                    pending.Enqueue(frame);
                    // The dispatch task waits only while the queue is empty.
                    if (pending.Count == 1)
                        Monitor.PulseAll(pending);
                }
            }
        }
    }

    /// <summary>
    /// The underlying capture file.
    /// </summary>
    private CaptureFile2 source;
    /// <summary>
    /// Holds unprocessed frames read from source so a read task can independently read frames from the underlying file without read latency
    /// </summary>
    private Queue<Frame2> pendingFrames;
    /// <summary>
    /// Decides which packets are passed on.
    /// </summary>
    private IFrameFilter filter;
    /// <summary>
    /// Holds processed packets for return to users
    /// </summary>
    private Queue<CapturedPacket> readyPackets;
    /// <summary>
    /// Task that controls reading from the input source
    /// </summary>
    private Task producerTask;
    /// <summary>
    /// Task that controls processing of input frames for delivery to the user
    /// </summary>
    private Task consumerTask;
    /// <summary>
    /// Holds population counts of packets the parallel task loads in each parallel block.
    /// </summary>
    private List<int> batchSizes;
    private int pendingCount;
    /// <summary>
    /// Number of frames that have been handed to the parallel parsing step.
    /// </summary>
    private int processedCount;
    /// <summary>
    /// Set to false when the object is disposed.
    /// </summary>
    private bool isRunning;
    /// <summary>
    /// Holds packets waiting to be returned in frame order.
    /// </summary>
    private SortedList<int, CapturedPacket> orderedPackets;
    /// <summary>
    /// Holds the next frame that should be read so the sequence can be maintained despite reading out of sequence.
    /// </summary>
    private int nextFrameNumber;
    private const int parallelQueueDepth = 3000;
}
