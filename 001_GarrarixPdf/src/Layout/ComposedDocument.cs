using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout;

/// <summary>A document that was composed but not yet laid out.</summary>
/// <remarks>
/// <para>
/// Produced by <see cref="IDocumentBuilder.ComposeOnly" />. It holds the validated
/// specification and nothing else: no page, glyph or byte has been produced. Call
/// <see cref="LoadAsync" /> to read the tables' external source, optionally
/// <see cref="PageCount" /> or <see cref="Inspect" />, then <see cref="ToArray()" />
/// or <see cref="Save(System.IO.Stream)" />.
/// It may be produced more than once.
/// Use <see cref="StreamAsync" /> to bound memory.
/// </para>
/// <para>
/// A document whose tables all hold their rows in memory loads without doing any work,
/// and the synchronous producing members then work exactly as before.
/// </para>
/// </remarks>
public sealed class ComposedDocument
{
    /// <summary>
    /// The list is also the lock for the loading state of this document and of every copy made from
    /// it, since copies share the same instance.
    /// </summary>
    private readonly DocumentSpec _spec;
    private readonly List<IPendingRows> _pending;
    /// <summary>
    /// Null on a document made by the internal constructor; on a copy it is that root document and
    /// never another copy, so every copy settles its loading through one owner.
    /// </summary>
    private readonly ComposedDocument? _origin;

    // the task of the load under way, shared so a second concurrent LoadAsync
    // waits on the same reading instead of starting another
    private Task? _loading;

    // set while the rows are being read through feeds, completed once every feed has
    // been closed, so a LoadAsync started meanwhile waits for the feeding to end
    private TaskCompletionSource? _feeding;

    // overlay layers added after composition, for WithOverlay, so that composing once
    // and adding overlays on each copy does not compose the document again
    private readonly IReadOnlyList<LayerItem> _overlay = Array.Empty<LayerItem>();

    // how far ahead of the writer the layout pass may run, in pages: every page of
    // this run is in memory from the moment it is laid out until it reaches the sink,
    // so this is what bounds what the pipeline can hold
    private const int SegmentsAhead = 16;

    // the number of pages, cached once known, or -1 before any run has been completed
    private int _pageCount = -1;

    internal ComposedDocument(DocumentSpec spec, List<IPendingRows>? pending = null)
    {
        _spec = spec;
        // A document with no pending rows starts out loaded, so LoadAsync returns at once and the
        // synchronous members can be used.
        _pending = pending ?? new List<IPendingRows>();
    }

    // a document that shares the specification and the pending rows of another,
    // together with its options
    private ComposedDocument(ComposedDocument origin, IReadOnlyList<LayerItem> overlay)
    {
        _spec = origin._spec;
        _pending = origin._pending;
        // Taking the origin's own origin first keeps chains of copies flat: a copy of a copy still
        // points at the root that holds _loading and _feeding.
        _origin = origin._origin ?? origin;
        _overlay = overlay;
        Output = origin.Output;
        ReportStandardFallback = origin.ReportStandardFallback;
        VisibilityStandard = origin.VisibilityStandard;
        LocateStandardFallback = origin.LocateStandardFallback;
        SharedFonts = origin.SharedFonts;
        DefaultLanguage = origin.DefaultLanguage;
    }

    /// <summary>The byte transformation supplied by the caller.</summary>
    internal Func<byte[], byte[]>? Output { get; set; }

    /// <summary>Whether the caller asked for the diagnosis to report the standard fallback.</summary>
    internal bool ReportStandardFallback { get; set; }

    /// <summary>The standard the caller asked to check the document against.</summary>
    internal string? VisibilityStandard { get; set; }

    /// <summary>The caller's action, for the text that left the run.</summary>
    internal Action<IReadOnlyList<StandardFallback>, string, string>? LocateStandardFallback { get; set; }

    /// <summary>The fonts of the containing documents, so that this one reuses their embedded font programmes.</summary>
    internal SharedFonts? SharedFonts { get; set; }

    /// <summary>The document language supplied by the containing document, if any.</summary>
    internal string? DefaultLanguage { get; private init; }

    /// <summary>
    /// Returns another reference to this composition that produces pages in
    /// <paramref name="language" /> where a text does not itself declare one. The
    /// rows are shared, so rewriting a composition in another language does not read
    /// or compose it again; the language changes the produced text, so it belongs to
    /// the produce. <see langword="null" /> restores the document's own language.
    /// </summary>
    /// <param name="language">The default language, or <see langword="null" /> to restore the document's own.</param>
    internal ComposedDocument WithDefaultLanguage(string? language)
        => new(this, _overlay) { DefaultLanguage = language };

    // whether the caller asked for anything more than the file itself, in which case
    // the file is buffered first and the external streams see it only then
    private bool HasSteps => _spec.SaveSteps.Count > 0 || Output != null;

    // what the in-memory producing methods return: the file, after the fallback check,
    // passed through the save steps and the caller's transformation when there are any
    private byte[] Finish(byte[] bytes, LayoutRun run)
    {
        // The fallback check runs before any save step, so an exception from it means no step ever
        // sees the file.
        _spec.StandardFallbackCheck?.Invoke(run.StandardFallback);
        foreach (var step in _spec.SaveSteps)
        {
            // Each step receives what the previous one returned, in the order they were added; a
            // null result stops the produce instead of being passed on.
            bytes = step(bytes) ?? throw new InvalidOperationException(
                "A save step (IDocumentBuilder.OnSave) returned null instead of the file to write.");
        }

        // The caller's transformation always comes last, after every save step.
        return Output is { } transform ? transform(bytes) : bytes;
    }

    /// <summary>Whether the rows of every table have been read, so that nothing is left to read when the file is produced.</summary>
    public bool IsLoaded
    {
        get
        {
            // The copy shares the list, but the loading state lives on the root, so the root
            // answers.
            if (_origin != null)
            {
                return _origin.IsLoaded;
            }

            // Load and CloseFeeds remove entries from other threads, so the count is read under
            // the same lock.
            lock (_pending)
            {
                return _pending.Count == 0;
            }
        }
    }

    /// <summary>
    /// Reads the rows of every table whose source was supplied as an
    /// <see href="https://learn.microsoft.com/dotnet/api/system.collections.generic.iasyncenumerable-1">IAsyncEnumerable</see>,
    /// surfacing any of their errors to the caller through the returned task.
    /// </summary>
    /// <param name="cancellationToken">Stops reading the tables' source; the rows that have already been read stay read.</param>
    /// <remarks>
    /// Producing a document asynchronously reads the tables as it goes, so this is only needed
    /// before the synchronous members or when the error of a table must be awaited on its own.
    /// </remarks>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (_origin != null)
        {
            await _origin.LoadAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // a reading already under way is awaited first; whatever is still pending
        // once it has ended is read by the next one
        while (true)
        {
            Task loading;
            lock (_pending)
            {
                if (_pending.Count == 0)
                {
                    return;
                }

                // A task still running is shared; a completed one, even a failed or cancelled one,
                // is replaced by a fresh Load that starts again from the first table still
                // pending. The shared task uses the token of the caller that started it.
                if (_loading == null || _loading.IsCompleted)
                {
                    _loading = Load(cancellationToken);
                }

                loading = _loading;
            }

            // The awaited task may be a feeding that left tables unread, or a Load another caller
            // cancelled, so the loop checks the list again instead of returning.
            await loading.ConfigureAwait(false);
        }
    }

    /// <summary>Reads the source of every pending table, one after another, and drops each once its rows have been read.</summary>
    private async Task Load(CancellationToken cancellationToken)
    {
        while (true)
        {
            IPendingRows next;
            lock (_pending)
            {
                if (_pending.Count == 0)
                {
                    return;
                }

                // The table stays in the list while it is read, so IsLoaded stays false until its
                // rows are in and a failed read leaves it pending for the next Load.
                next = _pending[0];
            }

            await next.Load(cancellationToken).ConfigureAwait(false);
            lock (_pending)
            {
                // Removing index 0 relies on nobody else changing the list meanwhile: while this
                // Load runs _loading is incomplete, so OpenFeeds returns null and LoadAsync only
                // waits.
                _pending.RemoveAt(0);
            }
        }
    }

    // the form of a produce that keeps nothing of the file: strict streaming, no tagged
    // structure, nothing applied to the finished file, a layout thread, no visibility
    // standard, and nothing in the document or its overlay that prevents releasing a page
    private bool Releases
        => _spec.StrictStreaming && !_spec.Tagged && !HasSteps
           && AsyncRows.LayoutThreadSupported
           && (VisibilityStandard ?? _spec.VisibilityStandard) == null
           && LayoutStreaming.ScanRelease(_spec, _overlay) == null;

    // the form that holds nothing of the file: the layout pass runs on its own thread and
    // hands each page to a writer through a bounded pipe, which writes it to the stream
    // while the following pages are laid out
    private async Task StreamReleased(Stream stream, CancellationToken cancellationToken)
    {
        // the rows are still read through the feeds of the document that owns them
        var owner = _origin ?? this;
        // Feeds are opened on the owner because the pending list and its loading state belong to
        // it.
        var feeds = owner.OpenFeeds(cancellationToken, release: true);
        // No feeds while tables are still pending means a Load is under way; waiting for it leaves
        // every row in memory before the layout pass starts.
        if (feeds == null && !IsLoaded)
        {
            await LoadAsync(cancellationToken).ConfigureAwait(false);
        }

        using var write = ObjectTable.BeginWrite(_spec.ObjectStreams, _spec.FileIdentifier);
        // The pipe holds at most SegmentsAhead pages, so the layout pass blocks on a slow stream
        // instead of growing memory.
        using var pipe = new SegmentPipe(SegmentsAhead, cancellationToken);
        var writer = new Renderer.PageWriter(_spec, write, pipe.Send)
        {
            Prepare = run =>
            {
                run.SharedFonts = SharedFonts;
                run.DefaultLanguage = DefaultLanguage;
            }
        };
        var streaming = new LayoutStreaming { Strict = true, Sink = writer };

        // A TaskCreationOptions.LongRunning task runs on its own thread whatever the
        // scheduler, so the layout pass still runs while this thread is writing.
        var layout = Task.Factory.StartNew(() =>
            {
                // Completing the pipe in finally ends DrainAsync even when the layout pass throws;
                // its exception then surfaces from awaiting the task below.
                try { return RunLayout(streaming, feeding: true); }
                finally { pipe.Complete(); }
            },
            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        LayoutRun? run = null;
        try
        {
            try
            {
                await pipe.DrainAsync(stream, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // a page could not be written: stop the layout pass waiting on room
                // in the pipe that is never made
                pipe.Abort();
                // The layout's own exception is suppressed here so that the write failure is the
                // one rethrown.
                await ((Task)layout).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                throw;
            }

            // the layout pass completes only after every page it laid out has been
            // consumed above, so the end of the file can be written once it finishes
            run = await layout.ConfigureAwait(false);
            // The feeds are finished before the end of the file is written, so a failure reported
            // by a feed leaves the file unfinished rather than complete over missing rows.
            foreach (var feed in feeds ?? [])
            {
                await feed.FinishAsync().ConfigureAwait(false);
            }

            await writer.FinishAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The run is null when the layout pass or the drain failed; otherwise it is disposed
            // even when finishing the feeds or the file fails.
            run?.Dispose();
            if (feeds != null)
            {
                await owner.CloseFeeds(feeds).ConfigureAwait(false);

                // the whole structure is written, so nothing will be marked again
                _spec.ForgetStructure();
            }
        }
    }

    /// <summary>
    /// Lays the document out and writes the resulting, finished PDF to <paramref name="stream" />.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the bounded form of <see cref="ToArray()" />: when the document allows it, the
    /// layout pass and the writing run at the same time, connected by a segment pipe, so the
    /// document is never held in full and a page is released once its content has been written.
    /// </para>
    /// <para>
    /// Tables whose rows come from an external source are read while the layout pass runs.
    /// A tagged document, a <see cref="IDocumentBuilder.ValidateVisibility">visibility standard</see>
    /// or content that cannot be released page by page makes the document lay out in full first.
    /// </para>
    /// <para>
    /// The external operations from <see cref="IDocumentBuilder.OnSave" /> and
    /// <see cref="IDocumentBuilder.WriteTo" /> act on the finished file, so a document
    /// with any of them is buffered and written only once they have been applied.
    /// </para>
    /// </remarks>
    /// <param name="stream">The destination.</param>
    /// <param name="cancellationToken">Stops the production and the write.</param>
    public async Task StreamAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        if (Releases)
        {
            // this form buffers nothing of the document: each page is released
            // once it has been written
            await StreamReleased(stream, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Reached for every document that cannot release its pages, including those with save
        // steps, a tagged structure or a visibility standard.
        using var run = await StreamedLayout(cancellationToken).ConfigureAwait(false);
        _pageCount = run.Pages.Count;

        if (HasSteps)
        {
            // the external operations act on the whole file, so the file is written
            // only once their transformation has been applied to it.
            await stream.WriteAsync(Finish(Renderer.Render(_spec, run), run), cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        await Renderer.RenderAsync(_spec, run, stream, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Runs the layout pass, reading the tables' external rows alongside it where possible.</summary>
    private async Task<LayoutRun> StreamedLayout(CancellationToken cancellationToken)
    {
        var streaming = new LayoutStreaming { Strict = _spec.StrictStreaming };
        var owner = _origin ?? this;
        // Without a layout thread the rows cannot be read alongside the layout, so they are all
        // read first below.
        if (AsyncRows.LayoutThreadSupported)
        {
            // A TaskCreationOptions.LongRunning task runs on its own thread whatever the
            // scheduler, so the layout pass still runs while the rows are read on this one.
            var feeds = owner.OpenFeeds(cancellationToken);
            // Null feeds mean nothing is pending or a Load is under way; LoadAsync below either
            // returns at once or waits for it.
            if (feeds != null)
            {
                LayoutRun? run = null;
                try
                {
                    // The task is started with CancellationToken.None so that it always starts and
                    // consumes the feeds it was given; the caller's token reaches the reading
                    // through the feeds.
                    run = await Task.Factory.StartNew(() => RunLayout(streaming, feeding: true),
                        CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                        .ConfigureAwait(false);
                    foreach (var feed in feeds)
                    {
                        await feed.FinishAsync().ConfigureAwait(false);
                    }

                    return run;
                }
                catch
                {
                    // A run that was laid out is disposed when finishing a feed throws, since it
                    // is never returned.
                    run?.Dispose();
                    throw;
                }
                finally
                {
                    // A feed whose reading never ended (cancellation or an error in the
                    // source) would leave its reader blocked for good, so every feed is
                    // always closed.
                    await owner.CloseFeeds(feeds).ConfigureAwait(false);
                }
            }
        }

        // read what is still to be read and lay out over it
        await LoadAsync(cancellationToken).ConfigureAwait(false);
        return RunLayout(streaming);
    }

    /// <summary>
    /// Starts reading the rows of every table that still has externally sourced rows, so
    /// the rows are read during the layout pass, and returns the feeds supplying that
    /// reading, or <see langword="null" /> when no table is pending or a reading is already under way.
    /// </summary>
    private List<RowFeed>? OpenFeeds(CancellationToken cancellationToken, bool release = false)
    {
        lock (_pending)
        {
            // a reading already under way is left to itself, since a source is read
            // by one reader only
            if (_pending.Count == 0 || _loading is { IsCompleted: false })
            {
                return null;
            }

            var feeds = new List<RowFeed>(_pending.Count);
            RowFeed? previous = null;
            foreach (var rows in _pending)
            {
                // each feed is opened after the previous one, in the order of the tables
                previous = rows.Open(capacity: 256, after: previous, release, cancellationToken);
                feeds.Add(previous);
            }

            // RunContinuationsAsynchronously keeps the LoadAsync calls waiting on this task from
            // running inline on the thread that calls SetResult in CloseFeeds.
            _feeding = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Publishing the feeding as _loading makes LoadAsync wait for it and OpenFeeds refuse
            // until it has been closed.
            _loading = _feeding.Task;
            return feeds;
        }
    }

    /// <summary>Closes every feed of <paramref name="feeds" /> and settles the state their reading left behind.</summary>
    private async Task CloseFeeds(List<RowFeed> feeds)
    {
        foreach (var feed in feeds)
        {
            // Every feed is closed before the list is touched, so a reader blocked on a feed is
            // released whatever state the reading ended in.
            await feed.CloseAsync().ConfigureAwait(false);
        }

        TaskCompletionSource? feeding;
        lock (_pending)
        {
            // a source read to its end is not read again: its rows are in memory now
            for (var i = feeds.Count - 1; i >= 0; i--)
            {
                if (feeds[i].IsDone)
                {
                    _pending.RemoveAt(i);
                }
            }

            feeding = _feeding;
            _feeding = null;
        }

        // the feeding is over, so OpenFeeds and LoadAsync can read what is left
        feeding?.SetResult();
    }

    /// <summary>
    /// The number of pages the document occupies, once the document has been laid out.
    /// </summary>
    /// <remarks>
    /// Composing the document does not lay it out, so before another member has laid it out
    /// this member lays the document out and reads the page count from that result. Once
    /// another member has performed the layout pass the value is the one of that layout.
    /// </remarks>
    public int PageCount
    {
        get
        {
            // Any member that runs the layout fills the cache; before that this runs a full
            // layout, which throws while externally sourced rows are unread.
            if (_pageCount < 0)
            {
                using var run = RunLayout();
                _pageCount = run.Pages.Count;
            }

            return _pageCount;
        }
    }

    /// <summary>Lays the document out and returns the finished, complete PDF document.</summary>
    /// <remarks>This is the form that keeps the document in memory as a whole before it is written.</remarks>
    /// <returns>The PDF document.</returns>
    public byte[] ToArray()
    {
        using var run = RunLayout();
        _pageCount = run.Pages.Count;
        return Finish(Renderer.Render(_spec, run), run);
    }

    /// <summary>Lays the document out and writes the finished PDF document to <paramref name="stream" />.</summary>
    /// <remarks>This is the form that keeps the document in memory as a whole before it is written.</remarks>
    /// <param name="stream">The destination.</param>
    public void Save(Stream stream)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        stream.Write(ToArray());
    }

    /// <summary>Lays the document out and writes the finished PDF document to the file at <paramref name="path" />.</summary>
    /// <remarks>This is the form that keeps the document in memory as a whole before it is written.</remarks>
    /// <param name="path">The destination file.</param>
    public void Save(string path)
    {
        if (path == null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        File.WriteAllBytes(path, ToArray());
    }

    /// <summary>
    /// Lays the document out and writes the finished PDF document to <paramref name="stream" />
    /// through <see cref="StreamAsync(Stream, CancellationToken)" />.
    /// </summary>
    /// <remarks>
    /// The file is the finished one either way; what is held while it is produced is
    /// discussed on <see cref="StreamAsync(Stream, CancellationToken)" />.
    /// </remarks>
    /// <param name="stream">The destination.</param>
    /// <param name="cancellationToken">Stops the production and the write.</param>
    public async Task SaveAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        await StreamAsync(stream, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Lays the document out and writes the finished PDF document to the file at <paramref name="path" />.</summary>
    /// <param name="path">The destination file.</param>
    /// <param name="cancellationToken">Stops the production and the write.</param>
    public async Task SaveAsync(string path, CancellationToken cancellationToken = default)
    {
        if (path == null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        // loaded explicitly before ToArray(), so that the cause of a failed table
        // read is the exception that reaches the caller
        await LoadAsync(cancellationToken).ConfigureAwait(false);
        // After LoadAsync, ToArray cannot fail on unread rows, so a source error surfaces from the
        // load itself.
        var bytes = ToArray();
        await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a document composed from the same blocks, with the overlay drawn on top of every page.
    /// </summary>
    /// <param name="overlay">The overlay.</param>
    /// <returns>The document with the overlay added.</returns>
    /// <remarks>
    /// Composing once and adding overlays on each copy keeps a large document from being composed again
    /// for every variant. Overlays added to a copy come after those it already carries.
    /// </remarks>
    public ComposedDocument WithOverlay(Action<ILayer> overlay)
    {
        if (overlay == null)
        {
            throw new ArgumentNullException(nameof(overlay));
        }

        var items = LayerBuilder.Build(overlay);

        // a block that cannot go on top of a page fails here, where it is composed, not
        // when the document is written
        DocumentOverlay.Check(items, nameof(overlay));
        // An empty overlay still returns a new copy, sharing the existing overlay list.
        if (items.Count == 0)
        {
            return new ComposedDocument(this, _overlay);
        }

        // A new array keeps this document's overlay unchanged: carrying 2 items and adding 3 gives
        // 5, the 2 older ones drawn first.
        var layered = new LayerItem[_overlay.Count + items.Count];
        var n = 0;
        foreach (var item in _overlay)
        {
            layered[n++] = item;
        }

        foreach (var item in items)
        {
            layered[n++] = item;
        }

        return new ComposedDocument(this, layered);
    }

    /// <summary>
    /// Lays this document out and describes where each block went, without producing a PDF file.
    /// </summary>
    /// <returns>The inspection.</returns>
    /// <remarks>
    /// Nothing is drawn, so the positions are those <see cref="ToArray()" /> would produce.
    /// </remarks>
    public LayoutInspection Inspect()
    {
        // a trace that belongs to this run
        var trace = new LayoutTrace();
        var previous = LayoutTrace.Current;
        LayoutTrace.Current = trace;
        try
        {
            using var run = RunLayout();
            _pageCount = run.Pages.Count;
            return LayoutInspection.From(run, trace);
        }
        finally
        {
            // The trace that was current before is restored even when the layout throws.
            LayoutTrace.Current = previous;
        }
    }

    /// <summary>Lays the document out once and returns both the finished PDF document and the inspection of its layout.</summary>
    /// <remarks>
    /// Equivalent to calling <see cref="ToArray()" /> and <see cref="Inspect()" /> without a second
    /// layout pass, because both read from the same finished layout rather than laying it out again.
    /// </remarks>
    /// <returns>The PDF document together with the inspection.</returns>
    public PdfWithInspection ToArrayWithInspection()
    {
        var trace = new LayoutTrace();
        var previous = LayoutTrace.Current;
        LayoutTrace.Current = trace;
        try
        {
            using var run = RunLayout();
            _pageCount = run.Pages.Count;
            var inspection = LayoutInspection.From(run, trace);
            return new PdfWithInspection(Finish(Renderer.Render(_spec, run), run), inspection);
        }
        finally
        {
            LayoutTrace.Current = previous;
        }
    }

    /// <summary>
    /// Runs the layout pass and returns the <see cref="LayoutResult">LayoutResult</see> it produced.
    /// </summary>
    /// <remarks>
    /// The layout can be read before committing to a render, so a caller can check that required
    /// text is present, that a block was not moved off its reserved box and that nothing was clipped.
    /// </remarks>
    /// <returns>The layout result.</returns>
    public LayoutResult Layout()
    {
        using var run = RunLayout();
        return run.Result;
    }

    /// <summary>
    /// Lays the document out and returns it as a <see cref="DisplayList" />: its pages carrying
    /// the items as a renderer would draw them, so that a caller can draw those items
    /// into its own display structure.
    /// </summary>
    /// <returns>The display list.</returns>
    /// <remarks>
    /// The pages correspond to <see cref="LayoutResult.Pages">LayoutResult.Pages</see>: the layout
    /// result and the document a <see cref="ComposedDocument" /> produces are the same arrangement.
    /// </remarks>
    public DisplayList DisplayList()
    {
        using var run = RunLayout();
        var pages = Renderer.Display(_spec, run);
        return new DisplayList(run.Result, pages);
    }

    /// <summary>Lays the document out and renders it, returning the rendered bytes together with the layout result.</summary>
    /// <param name="layout">Receives the layout result of the same run.</param>
    /// <returns>The PDF document.</returns>
    internal byte[] ToArray(out LayoutResult layout)
    {
        using var run = RunLayout();
        layout = run.Result;
        return Finish(Renderer.Render(_spec, run), run);
    }

    // the finished file from a layout that has already been run
    internal byte[] ToArray(LayoutRun run) => Finish(Renderer.Render(_spec, run), run);

    // the rendered file from a layout that has already been run, without the save steps
    internal byte[] Render(LayoutRun run) => Renderer.Render(_spec, run);

    internal Task<int> RenderAsync(LayoutRun run, Stream stream)
        => Renderer.RenderAsync(_spec, run, stream, CancellationToken.None);

    // runs the layout pass; without feeding, every table must already hold its rows
    internal LayoutRun RunLayout(LayoutStreaming? streaming = null, bool feeding = false)
    {
        // Feeding callers read the rows during the pass, so only the other callers need every
        // table loaded beforehand.
        if (!feeding && !IsLoaded)
        {
            throw new InvalidOperationException(
                "A table of this document reads its rows from an IAsyncEnumerable that has not been read yet. " +
                "Save it with SaveAsync or StreamAsync, or call LoadAsync before the synchronous members.");
        }

        var run = DocumentLayout.Run(
            _spec,
            ReportStandardFallback || _spec.ReportStandardFallback,
            VisibilityStandard,
            _overlay,
            streaming);
        // A document with save steps or an output transformation is given no shared fonts, so its
        // file carries its own font programmes.
        run.SharedFonts = HasSteps ? null : SharedFonts;
        run.DefaultLanguage = DefaultLanguage;
        _pageCount = run.Pages.Count;
        // A run without a result leaves the diagnostics empty rather than null.
        Diagnostics = run.Result?.Diagnostics ?? [];
        StandardFallback = run.StandardFallback;
        return run;
    }

    /// <summary>
    /// Gets the diagnostics the layout raised, in the order it raised them.
    /// </summary>
    /// <remarks>
    /// Empty until a layout has been run, and whenever the document had nothing to
    /// report.
    /// </remarks>
    public IReadOnlyList<LayoutDiagnostic> Diagnostics { get; private set; } = Array.Empty<LayoutDiagnostic>();

    internal IReadOnlyList<StandardFallback> StandardFallback { get; private set; } = Array.Empty<StandardFallback>();
}
