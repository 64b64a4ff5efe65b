using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The machinery behind a table's rows drawn from an <see cref="IAsyncEnumerable{T}"/>.
///
/// Layout is synchronous, and an asynchronous enumerable cannot be iterated from under it.
/// Such tables register their pending fetch with the collector of the current compose pass.
/// </summary>
internal static class AsyncRows
{
    /// <summary>
    /// Defaults to false on browser and WASI. The setter lets code in this assembly change it.
    /// </summary>
    internal static bool LayoutThreadSupported { get; set; } = !OperatingSystem.IsBrowser() && !OperatingSystem.IsWasi();

    /// <summary>
    /// How many rows the reader may fetch ahead of the layout, so memory stays bounded.
    /// </summary>
    public const int HandOverCapacity = 256;

    /// <summary>The fetches the current compose pass has registered.</summary>
    [ThreadStatic]
    private static List<IPendingRows>? _collecting;

    /// <summary>
    /// The collector is per thread. Register must run on the thread that called Collect, before the
    /// scope is disposed, or it finds no collector and throws. Nested passes restore the outer
    /// collector on dispose.
    /// </summary>
    public static Scope Collect(List<IPendingRows> into)
    {
        var previous = _collecting;
        _collecting = into;
        return new Scope(previous);
    }

    /// <summary>
    /// Records a pending fetch, or fails outside a compose pass, such as in content built
    /// during the layout.
    /// </summary>
    public static void Register(IPendingRows rows)
    {
        var collecting = _collecting;
        if (collecting is null)
        {
            throw new InvalidOperationException(
                "A table with rows from an IAsyncEnumerable can only be described inside Pdf.Compose, " +
                "not in content built during the layout (Dynamic, OnThisPage). " +
                "Read the rows first, or describe the table directly in the flow.");
        }
        collecting.Add(rows);
    }

    /// <summary>
    /// Restores the collector that was current before <see cref="Collect"/> when disposed.
    /// </summary>
    public readonly struct Scope(List<IPendingRows>? previous) : IDisposable
    {
        /// <summary>
        /// Scopes must be disposed innermost first. A default Scope resets the collector to null.
        /// </summary>
        public void Dispose() => _collecting = previous;
    }
}

/// <summary>
/// The rows of an asynchronous table as the layout takes them.
/// </summary>
/// <remarks>
/// A feed depends on the one laid out before it: its rows are read only once that feed's
/// rows are.
/// </remarks>
internal abstract class RowFeed
{
    protected RowFeed(RowFeed? previous) => Previous = previous;

    /// <summary>The feed laid out before this one, or null for the first feed.</summary>
    public RowFeed? Previous { get; }

    public bool IsDone { get; protected set; }

    public bool Releases { get; init; }

    public string? Blocker { get; init; }

    /// <summary>Whether the layout has begun taking this feed's rows.</summary>
    public bool Started { get; private set; }

    /// <summary>
    /// Reads this feed's rows, after those of the feeds laid out before it. Fails while the
    /// feed's own table is still taking its rows.
    /// </summary>
    public void Pull()
    {
        if (IsDone)
        {
            return;
        }
        // Started but not done means this feed's own table is mid-layout. Reading it to the end
        // for a later table would take the rows out from under that table.
        if (Started)
        {
            throw new InvalidOperationException(
                "A table after an asynchronous table is laid out while that table is still taking its rows. " +
                "Under StrictStreaming an untagged document reads the rows of its asynchronous tables one after the other, " +
                "in the order of the description, and does not keep them. " +
                "Lay the tables out in that order, or stream without StrictStreaming.");
        }
        // Recurses down the chain, so earlier feeds are read first. A feed already done returns at
        // once.
        Previous?.Pull();
        PullOwn();
    }

    public void Begin(string path)
    {
        if (Started || IsDone)
        {
            throw new InvalidOperationException(
            "The rows of this asynchronous table were already read and let go of. " +
            "Under StrictStreaming an untagged document lays the rows out as they come and does not keep them, " +
            "so the table can be laid out only once, in the order of the description. " +
            $"This table is laid out again, inside content measured first (such as columns or a box that is measured), or after a table described after it. Element: {path}.");
        }
        // Earlier feeds are read to the end before this one starts, so two fetches never overlap.
        // If that throws, Started stays false.
        Previous?.Pull();
        Started = true;
    }

    /// <summary>Takes rows already here, without waiting for more.</summary>
    public virtual bool TryTakeRow([NotNullWhen(true)] out RowSpec? row)
        => throw new NotSupportedException("This feed adds its rows to the table.");

    protected abstract void PullOwn();

    public abstract Task FinishAsync();

    public abstract Task CloseAsync();

    public abstract Task Reading { get; }
}

/// <summary>
/// Hands items across from a background reader to the layout. Read ahead by at most
/// <paramref name="capacity"/>, so reading ahead a little replaces waiting for each fetch in
/// turn while memory stays bounded.
///
/// The reader starts only after <paramref name="after"/>: two table fetches must not run at
/// once, so that a provider connection is used by one at a time.
/// </summary>
internal sealed class RowHandOver<T> : IDisposable
{
    private readonly Queue<T> _items = new();
    private readonly SemaphoreSlim _ready = new(0);
    private readonly SemaphoreSlim _free;
    private readonly CancellationTokenSource _stop;
    private readonly Task _reader;
    private Exception? _error;

    public RowHandOver(IAsyncEnumerable<T> items, int capacity, Task after, CancellationToken cancellationToken)
    {
        // Capacity must be at least 1, because SemaphoreSlim rejects a maximum count of zero.
        _free = new SemaphoreSlim(capacity, capacity);
        // Linked, so either the caller's token or StopAsync stops the reader.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _stop.Token;
        _reader = Task.Run(async () =>
        {
            // Waits only for the earlier fetch to end. Its failure or cancellation does not keep
            // this one from starting.
            await after.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            await Read(items, token).ConfigureAwait(false);
        });
    }

    public Task Reading => _reader;

    private async Task Read(IAsyncEnumerable<T> items, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var item in items.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                // The item is already fetched when this waits. With 256 free slots, up to 256
                // items are queued and one more is held here.
                await _free.WaitAsync(cancellationToken).ConfigureAwait(false);
                lock (_items) _items.Enqueue(item);
                _ready.Release();
            }
        }
        catch (Exception ex)
        {
            // Failures, including cancellation, are kept and rethrown to the taker once the queued
            // items are used up.
            _error = ex;
        }
        // One extra release marks the end. It comes after the releases for all queued items.
        _ready.Release();
    }

    /// <summary>
    /// Waits for the reader and takes what is there. False once the source is exhausted.
    /// Blocks the thread, so it is not available on browser-wasm.
    /// </summary>
    public bool Take([MaybeNullWhen(false)] out T item)
    {
        if (OperatingSystem.IsBrowser())
        {
            throw new PlatformNotSupportedException("A streamed layout cannot wait for rows on browser-wasm.");
        }
        _ready.Wait();
        return Next(out item);
    }

    /// <summary>
    /// The remaining items, awaited rather than blocked on. Like <see cref="Take"/>, not
    /// available on browser-wasm.
    /// </summary>
    public async IAsyncEnumerable<T> TakeRest()
    {
        if (OperatingSystem.IsBrowser())
        {
            throw new PlatformNotSupportedException("A streamed layout cannot wait for rows on browser-wasm.");
        }
        await _ready.WaitAsync().ConfigureAwait(false);
        while (Next(out var item))
        {
            yield return item;
            await _ready.WaitAsync().ConfigureAwait(false);
        }
    }

    private bool Next([MaybeNullWhen(false)] out T item)
    {
        lock (_items)
        {
            if (_items.TryDequeue(out item))
            {
                _free.Release();
                return true;
            }
        }
        // Puts the end signal back, so every later Take or TakeRest call also ends or rethrows
        // instead of blocking.
        _ready.Release();
        if (_error is not null)
        {
            // Keeps the original stack trace. _error is never cleared, so every call after the end
            // rethrows it.
            ExceptionDispatchInfo.Throw(_error);
        }
        return false;
    }

    /// <summary>
    /// Asks the reader to stop and waits for it, so that no further fetch runs once the
    /// layout is done.
    /// </summary>
    public async Task StopAsync()
    {
        // Read keeps source failures in _error instead of throwing, so awaiting the reader returns
        // once it stops.
        await _stop.CancelAsync().ConfigureAwait(false);
        await _reader.ConfigureAwait(false);
        // Disposed only after the reader has ended, so the reader never touches a disposed
        // semaphore.
        Dispose();
    }

    public void Dispose()
    {
        _stop.Dispose();
        _free.Dispose();
        _ready.Dispose();
    }
}
