namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Where one layout's pages opened and what each item of a laid-out page is, recorded
/// while the layout runs so a report can tell someone what the layout measured.
/// </summary>
/// <remarks>
/// Null while any other layout runs, which is every read that records nothing.
/// </remarks>
internal sealed class LayoutTrace
{
    /// <summary>
    /// Per-thread, like the other layout sinks.
    /// </summary>
    [ThreadStatic] private static LayoutTrace? _current;
    private readonly Dictionary<Drawn, string> _paths = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<LaidOutPage, InspectedPageStart> _starts = new(ReferenceEqualityComparer.Instance);

    // A break's reason travels with the unit that doesn't fit, so that candidate can be thrown away without
    // the note it raised going with it.
    private InspectedPageStart? _pending;

    internal static LayoutTrace? Current { get => _current; set => _current = value; }

    /// <summary>Record the path a stretch of drawn items was laid out in. An item keeps the first path it was tagged with.</summary>
    internal void Tag(List<Drawn> items, int from, string path)
    {
        // A negative start is clamped to zero.
        for (var i = Math.Max(0, from); i < items.Count; i++)
        {
            // The first path stays; a later tag over the same items does not overwrite it.
            _paths.TryAdd(items[i], path);
        }
    }

    /// <summary>As <see cref="Tag(List{Drawn}, int, string)"/>, for one piece's own run of items.</summary>
    internal void Tag(List<Drawn> items, int from, int count, string path)
    {
        // A count running past the end tags only the items that exist.
        for (var i = Math.Max(0, from); i < Math.Min(items.Count, from + count); i++)
        {
            _paths.TryAdd(items[i], path);
        }
    }

    /// <summary>Record the path a single item was laid out in.</summary>
    internal void Tag(Drawn item, string path) => _paths.TryAdd(item, path);

    internal string? PathOf(Drawn drawn) => _paths.GetValueOrDefault(drawn);

    /// <summary>Record why the next page opens. False when a break was already pending.</summary>
    internal bool Pend(PageStartReason reason, string? path)
    {
        // The first pending reason wins. Later ones are refused until it is cleared.
        if (_pending is not null)
        {
            return false;
        }

        _pending = new InspectedPageStart(reason, path);
        return true;
    }

    /// <summary>Throw away a pending break that didn't happen.</summary>
    internal void ClearPending() => _pending = null;

    internal void PageStarted(LaidOutPage page, int number, bool firstOfSection, PageStartReason? reason = null)
    {
        InspectedPageStart start;

        // The first page always opens the document, whatever reason or pending break is given.
        if (number == 1)
        {
            start = new InspectedPageStart(PageStartReason.DocumentStart);
        }
        else if (reason is { } given)
        {
            // A reason the caller names stands, with the path of any pending break.
            start = new InspectedPageStart(given, _pending?.Path);
        }
        else if (_pending is { } pending)
        {
            start = pending;
        }
        else
        {
            // No break was recorded: a section's first page opens the section, any other page follows on.
            start = new InspectedPageStart(
                firstOfSection ? PageStartReason.SectionStart : PageStartReason.PageFlow);
        }

        _starts[page] = start;
    }

    /// <summary>
    /// A page never started gives the default value.
    /// </summary>
    internal InspectedPageStart StartOf(LaidOutPage page) => _starts.GetValueOrDefault(page);
}
