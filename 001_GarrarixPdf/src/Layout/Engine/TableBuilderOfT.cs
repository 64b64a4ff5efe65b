using System.Diagnostics.CodeAnalysis;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Fills in a <see cref="TableSpec"/>, and decides where its paragraph ends.
/// </summary>
/// <remarks>
/// <para>
/// Most tables are the <see cref="TableSpec"/> itself: one part, the body, after which
/// the next paragraph continues. A table over an <see cref="IEnumerable{T}"/> is one
/// too; the rows just wait in order until the paragraph is drawn.
/// </para>
/// <para>
/// One over an <see cref="IAsyncEnumerable{T}"/> must not end there. The phase queues it
/// and has <see cref="Load"/> read the rows in its own, cancellable await, and nothing
/// else after the table finds out how many rows it has, and where it ends, until then.
/// </para>
/// </remarks>
internal sealed class TableBuilder<T> : ITable<T>, IPendingRows
{
    /// <summary>
    /// Exactly one of these is set, by the constructor used; Row and Load tell the two kinds of
    /// table apart by which one is non-null.
    /// </summary>
    private readonly IEnumerable<T>? _items;
    private readonly IAsyncEnumerable<T>? _asyncItems;
    private readonly TableBuilder _table = new();

    /// <summary>
    /// The rows from <see cref="Row(Action{IRow, T}, Func{T, bool}?, Func{T, bool}?)"/>,
    /// each with the index of the body row to put it before, one for each call.
    /// </summary>
    private readonly List<(int Body, Action<IRow, T> Build, Func<T, bool>? Together, Func<T, bool>? Next)> _pending = new();

    public TableBuilder(IEnumerable<T> items)
    {
        _items = items;
    }

    public TableBuilder(IAsyncEnumerable<T> items)
    {
        _asyncItems = items;
    }

    public TableSpec Spec => _table.Spec;

    /// <summary>
    /// True while rows are waiting in <see cref="_pending"/>, for <see cref="Load"/> to
    /// read; the paragraph that holds the table waits while they are there.
    /// </summary>
    public bool HasPending => _pending.Count > 0;

    public ITable<T> Columns(string tracks)
        => Do(_table.Columns(tracks));

    public ITable<T> Align(int column, Align align)
        => Do(_table.Align(column, align));

    public ITable<T> Head(params string[] titles)
        => Do(_table.Head(titles));

    public ITable<T> Head(Action<IRow> row)
        => Do(_table.Head(row));

    public ITable<T> Row(Action<IRow, T> row, Func<T, bool>? keepTogether = null, Func<T, bool>? keepWithNext = null)
    {
        ArgumentNullException.ThrowIfNull(row);
        // An async source can not be read here, so the call is only recorded, with the body count
        // at this moment; rows the other Row overload adds later land after the place these rows
        // will take.
        if (_asyncItems is not null)
        {
            _pending.Add((Spec.Body.Count,
                row,
                keepTogether,
                keepWithNext));
            return this;
        }

        // The source is enumerated right away, once per call: two calls read the items twice, and
        // each call's rows follow all rows of the call before.
        foreach (var item in _items!)
            Spec.Body.Add(Build(item, row, keepTogether, keepWithNext));
        return this;
    }

    /// <summary>
    /// Reads the rows behind an <see cref="IAsyncEnumerable{T}"/>, and puts them into the
    /// body, each above the rows the calls before it put in, so the order of the calls
    /// still holds.
    /// </summary>
    public async Task Load(CancellationToken cancellationToken)
    {
        // This also returns on a second Load, since Insert has cleared the pending calls, and for
        // a table whose Row was never called.
        if (_asyncItems is null || _pending.Count == 0)
            return;

        var rows = NewRows();

        // Rows are gathered apart and inserted only after the last item, so a cancelled or failing
        // read leaves the body and the pending calls as they were.
        await foreach (var item in _asyncItems.WithCancellation(cancellationToken).ConfigureAwait(false))
            Add(rows, item);

        Insert(rows);
    }

    /// <summary>
    /// Hands the table to <see cref="Engine.RowFeed"/> instead of leaving it to
    /// <see cref="Load"/>, for its own caller.
    /// </summary>
    public RowFeed Open(int capacity, RowFeed? previous, bool release, CancellationToken cancellationToken)
    {
        // The previous feed's Reading task is handed on, or a completed one when there is no
        // previous feed; Blocker is asked only for a releasing feed.
        var feed = new Feed(this, previous, new RowHandOver<T>(_asyncItems!, capacity, previous?.Reading ?? Task.CompletedTask, cancellationToken))
                   { Releases = release, Blocker = release ? Blocker() : null };
        Spec.Feed = feed;
        return feed;
    }

    /// <summary>
    /// Why a feeding table can not give its rows up as they are read, or null when it can.
    /// </summary>
    private string? Blocker()
    {
        // TryTakeRow streams from the first recorded call alone, so releasing needs exactly one.
        if (_pending.Count != 1)
            return "it adds more than one row per item (Row is called with the item more than once), " +
                   "and the rows of each call come after all rows of the call before";

        var columns = Spec.Tracks;
        if (columns is null)
            return "it has no Columns(…), so its number of columns comes from its widest row";

        return Array.Exists(columns, static track => track.Kind == TrackKind.Auto)
            ? "it has auto columns, which are as wide as their widest cell in all rows"
            : null;
    }

    /// <summary>
    /// One empty sequence of its rows for each call of <see cref="Row(Action{IRow, T}, Func{T, bool}?, Func{T, bool}?)"/>.
    /// </summary>
    private List<RowSpec>[] NewRows()
    {
        var rows = new List<RowSpec>[_pending.Count];
        for (var i = 0; i < rows.Length; i++)
            rows[i] = [];
        return rows;
    }

    /// <summary>
    /// Builds every row the calls of <see cref="Row(Action{IRow, T}, Func{T, bool}?, Func{T, bool}?)"/>
    /// give for one item read.
    /// </summary>
    private void Add(List<RowSpec>[] rows, T item)
    {
        for (var call = 0; call < rows.Length; call++)
        {
            var (_, build, together, next) = _pending[call];
            rows[call].Add(Build(item, build, together, next));
        }
    }

    /// <summary>
    /// Puts what <see cref="Add"/> made into the body, of the last call first, each
    /// sequence at the body index recorded for its call, and clears the pending calls.
    /// </summary>
   private void Insert(List<RowSpec>[] rows)
    {
        // Going backwards keeps each recorded index valid. Example: call A is recorded at 2 and
        // call B at 5, after three plain rows. B's rows go in at 5 first, then A's at 2, which
        // pushes B's rows and the plain rows down together. The result is 2 rows, A, 3 rows, B.
        // Forwards, index 5 would fall inside A's rows. Two calls at the same index keep their
        // call order.
        for (var call = rows.Length - 1; call >= 0; call--)
            Spec.Body.InsertRange(_pending[call].Body, rows[call]);

        _pending.Clear();
    }

    /// <summary>
    /// Builds the cells of the item into one body row.
    /// The caller's callback is shared by the rows of a call, the item is what is captured.
    /// </summary>
    private static RowSpec Build(
        T item,
        Action<IRow, T> row,
        Func<T, bool>? keepTogether,
        Func<T, bool>? keepWithNext)
    {
        // An unset keepTogether stays null, while an unset keepWithNext becomes false.
        var built = RowBuilder.Build(r => row(r, item), keepTogether?.Invoke(item), null,
            keepWithNext?.Invoke(item) ?? false);

        // HasItem marks a row built from an item, so a null or default item still reaches a
        // running selector; rows of the other Row overload leave it unset.
        return new RowSpec(built.Cells, built.KeepTogether, built.Fill, built.KeepWithNext)
               {
                   Item = item,
                   HasItem = true,
                   MinHeight = built.MinHeight,
                   Refs = built.Refs
               };
    }

    public ITable<T> Row(
        Action<IRow> row,
        bool? keepTogether = null,
        PdfColor? fill = null,
        bool keepWithNext = false)
        => Do(_table.Row(row, keepTogether, fill, keepWithNext));

    public ITable<T> Foot(Action<IRow> row)
        => Do(_table.Foot(row));

    public ITable<T> CarriedForward(Action<IRow> row)
        => Do(_table.CarriedForward(row));

    public ITable<T> BroughtForward(Action<IRow> row)
        => Do(_table.BroughtForward(row));

    public ITable<T> Running(string name, int column, string? culture = null)
        => Do(_table.Running(name, column, culture));

    public ITable<T> Running(string name, Func<T, decimal?> value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Column 0 and no culture mark the caller's own figure; the item comes back as object from
        // RowSpec.Item and is cast to T here.
        var spec = new RunningSpec(TableBuilder.CheckName(name), 0, null, item => value((T)item!));
        _table.AddRunning(spec);
        return this;
    }

    public ITable<T> Zebra(PdfColor fill)
        => Do(_table.Zebra(fill));

    public ITable<T> KeepRowsTogether(bool keep = true)
        => Do(_table.KeepRowsTogether(keep));

    public ITable<T> RepeatHead(bool repeat = true)
        => Do(_table.RepeatHead(repeat));

    public ITable<T> RowHeaders(int columns = 1)
        => Do(_table.RowHeaders(columns));

    public ITable<T> Lines(
        TableLines lines,
        PdfColor? color = null,
        double? width = null)
        => Do(_table.Lines(lines, color, width));

    public ITable<T> Lines(
        TableLines? head = null,
        TableLines? body = null,
        TableLines? foot = null,
        PdfColor? color = null,
        double? width = null)
        => Do(_table.Lines(head, body, foot, color, width));

    public ITable<T> Padding(Length horizontal, Length vertical)
        => Do(_table.Padding(horizontal, vertical));

    public ITable<T> Gap(Length column, Length row)
        => Do(_table.Gap(column, row));

    /// <summary>
    /// Folds the fluent result back, which is always this same builder.
    /// </summary>
    private TableBuilder<T> Do(ITable _)
        => this;

    /// <summary>
    /// The feed a table over an <see cref="IAsyncEnumerable{T}"/> gives to
    /// <see cref="Engine.RowFeed"/>, appending the rows it reads to the ones the calls of
    /// <see cref="Row(Action{IRow, T}, Func{T, bool}?, Func{T, bool}?)"/> built for it.
    /// </summary>
    private sealed class Feed(TableBuilder<T> table, RowFeed? previous, RowHandOver<T> handOver) : RowFeed(previous)
    {
        /// <summary>
        /// This counts only the body rows handed out so far. Streamed rows never enter the body, so
        /// the counter indexes the body alone.
        /// </summary>
        private int _described;

        public override Task Reading => handOver.Reading;

        public override bool TryTakeRow([NotNullWhen(true)] out RowSpec? row)
        {
            var body = table.Spec.LoadedBody;

            if (!IsDone)
            {
                // Body rows before the call's recorded place go out first, then the streamed
                // items.
                if (_described < table._pending[0].Body)
                {
                    row = body[_described++];
                    return true;
                }

                if (handOver.Take(out var item))
                {
                    var (_, build, together, next) = table._pending[0];
                    row = Build(item, build, together, next);
                    return true;
                }

                // Once the source is exhausted, the rest of the body follows from the recorded
                // place on.
                IsDone = true;
            }

            if (_described < body.Count)
            {
                row = body[_described++];
                return true;
            }

            row = null;
            return false;
        }

        protected override void PullOwn()
        {
            if (Releases)
            {
                // A releasing feed keeps no rows, so the rest of the source is read and dropped.
                while (handOver.Take(out _)) { }
                IsDone = true;
                return;
            }

            // The rest is read into the body, laid out by Add and Insert.
            table.Spec.Feed = null;
            var rows = table.NewRows();
            while (handOver.Take(out var item))
                table.Add(rows, item);
            table.Insert(rows);
            IsDone = true;
        }

        public override async Task FinishAsync()
        {
            if (IsDone)
                return;

            // This does the same as PullOwn, but reads the rest asynchronously.
            if (Releases)
            {
                await foreach (var _ in handOver.TakeRest().ConfigureAwait(false)) { }
                IsDone = true;
                return;
            }

            table.Spec.Feed = null;

            var rows = table.NewRows();
            await foreach (var item in handOver.TakeRest().ConfigureAwait(false))
                table.Add(rows, item);
            table.Insert(rows);
            IsDone = true;
        }

        public override async Task CloseAsync()
        {
            // Only its own feed is cleared; another feed may have been set on the spec since.
            if (table.Spec.Feed == this)
                table.Spec.Feed = null;

            // A released table has handed its rows out, and clearing the pending calls makes Load
            // return without reading the source again.
            if (Releases && IsDone)
            {
                table.Spec.Released = true;
                table._pending.Clear();
            }

            // The hand-over is stopped in every case, whether or not the feed is done.
            await handOver.StopAsync().ConfigureAwait(false);
        }
    }
}
