using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Hands the finished segments of a file being written to a writer that copies them to the output stream as they
/// arrive. The queue holds no more than a set number of segments at a time; a sender waits for room when it is full.
/// </summary>
internal sealed class SegmentPipe : IDisposable
{
    public SegmentPipe(int capacity, CancellationToken cancellationToken)
    {
        // Every segment holds one of these slots from the time it is queued until it has been
        // written, so no more than capacity segments wait or are in flight at once.
        _free = new SemaphoreSlim(capacity, capacity);
        // Linked to the caller's cancellation too: waiting for a slot without one means a writer that has stopped
        // taking segments would lock the layout step for good.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    }

    private readonly SemaphoreSlim _free;
    private readonly CancellationTokenSource _stop;
    /// <summary>
    /// A null entry is the end marker that Complete puts on the queue.
    /// </summary>
    private readonly Queue<(byte[] Segment, int Length)?> _segments = new();
    /// <summary>
    /// Counts the queued entries, the end marker included, so a Dequeue after a wait always finds
    /// one.
    /// </summary>
    private readonly SemaphoreSlim _ready = new(0);

    /// <summary>
    /// Queues every full segment the file's buffer has, waiting for room when the queue is full. Each segment's
    /// storage is handed over rather than copied.
    /// </summary>
    public void Send(ObjectTable.FileWrite write)
    {
        if (OperatingSystem.IsBrowser())
            throw new PlatformNotSupportedException(
                "A strict streamed layout cannot write its pages as it goes on browser-wasm.");

        while (write.Output.TryTakeFull(out byte[] segment, out int length))
        {
            try
            {
                // Once TryTakeFull has handed this segment over, this method is the only thing
                // holding its storage.
                _free.Wait(_stop.Token);
            }
            catch
            {
                // If the wait is cancelled, the segment is never queued, so its storage is handed
                // back here before the exception goes on.
                ObjectTable.SegmentedBufferWriter.Return(segment);
                throw;
            }
            // Send and DrainAsync run on different threads, and Queue is not safe for that without
            // the lock.
            lock (_segments)
                _segments.Enqueue((segment, length));
            _ready.Release();
        }
    }

    /// <summary>The layout is over, whether the document was finished or failed part way through.</summary>
    public void Complete()
    {
        lock (_segments)
            _segments.Enqueue(null);
        _ready.Release();
    }

    /// <summary>Stops whatever is waiting for room in the queue, for when the build is abandoned.</summary>
    public void Abort()
    {
        try
        {
            // Abort can still be called after Dispose, so a source that is already disposed is
            // ignored.
            _stop.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>Writes the segments as they arrive, handing each one's storage back when it has gone out.</summary>
    public async Task DrainAsync(Stream stream, CancellationToken cancellationToken)
    {
        while (true)
        {
            await _ready.WaitAsync(cancellationToken).ConfigureAwait(false);
            (byte[] Segment, int Length)? segment;
            lock (_segments)
                segment = _segments.Dequeue();
            // Nothing queued after the end marker is read; Dispose hands back any such storage.
            if (segment == null)
                return;
            try
            {
                await stream.WriteAsync(segment.Value.Segment.AsMemory(0, segment.Value.Length), cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Handed back and the slot freed even when the write throws, so a sender waiting
                // for room is not left waiting.
                ObjectTable.SegmentedBufferWriter.Return(segment.Value.Segment);
                _free.Release();
            }
        }
    }

    public void Dispose()
    {
        // Whatever was queued and never written out still has its storage rented, so it is handed back here.
        lock (_segments)
        {
            while (_segments.TryDequeue(out (byte[] Segment, int Length)? segment))
                if (segment != null)
                    ObjectTable.SegmentedBufferWriter.Return(segment.Value.Segment);
        }
        _stop.Dispose();
        _free.Dispose();
        _ready.Dispose();
    }
}
