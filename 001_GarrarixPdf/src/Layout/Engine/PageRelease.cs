namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Hands the pages of a strict streamed layout on, in number order, as soon as they are
/// far enough behind the layout and nothing holds them.
/// </summary>
internal sealed class PageRelease(Action<int> release)
{
    [ThreadStatic]
    private static PageRelease? _current;

    /// <summary>
    /// Hold counts are keyed by page reference.
    /// </summary>
    private readonly Dictionary<LaidOutPage, int> _holds = new(ReferenceEqualityComparer.Instance);

    public static PageRelease? Current
    {
        get => _current;
        set => _current = value;
    }

    /// <summary>The number of pages handed on so far.</summary>
    public int Written { get; private set; }

    /// <summary>The most pages that were waiting at once.</summary>
    public int MostHeld { get; private set; }

    /// <summary>Keep a page from being handed on until it is freed as often as it was held.</summary>
    public void Hold(LaidOutPage page)
    {
        // Holds nest: a page held twice needs two frees before it can be handed on.
        _holds[page] = _holds.GetValueOrDefault(page) + 1;
    }

    public void Free(LaidOutPage page)
    {
        // Freeing a page that is not held does nothing.
        if (_holds.TryGetValue(page, out var count))
        {
            if (count <= 1)
            {
                _holds.Remove(page);
                return;
            }

            _holds[page] = count - 1;
        }
    }

    /// <summary>
    /// Hand on every page in order that is more than <paramref name="keep"/> pages behind the last one
    /// and not held, stopping at the first page that is.
    /// </summary>
    public void Offer(IReadOnlyList<LaidOutPage> pages, int keep)
    {
        // This counts pages laid out but not yet handed on. For example, 7 pages with 4 written
        // gives 3.
        MostHeld = Math.Max(MostHeld, pages.Count - Written);
        // With 10 pages, keep 2 and Written 5, pages at indexes 5 to 7 go out. The loop stops at
        // the first held page even when later pages are free, so pages always go out in order.
        while (Written < pages.Count - keep && !_holds.ContainsKey(pages[Written]))
        {
            // The index passed is zero-based.
            release(Written);
            Written++;
        }
    }

    /// <summary>
    /// At the end of the layout, every page must have been handed on, and none may have been given
    /// content after it was.
    /// </summary>
    public void Check(IReadOnlyList<LaidOutPage> pages)
    {
        if (Written != pages.Count)
        {
            throw new InvalidOperationException(
                $"A strict streamed layout wrote {Written} of {pages.Count} pages: page {Written + 1} was still held at the end of the layout. Stream without StrictStreaming to keep the pages until the end.");
        }

        // Any content still found on a page already handed on is treated as having been added
        // after it was written.
        for (var i = 0; i < Written && i < pages.Count; i++)
        {
            var page = pages[i];
            if (page.Under.Count + page.Decoration.Count + page.Body.Count + page.Absolute.Count + page.Over.Count + page.Placed.Count > 0)
            {
                throw new InvalidOperationException(
                    $"Content was added to page {i + 1} after a strict streamed layout had written it. Under StrictStreaming an untagged document writes each page once the layout has moved two pages on; content that goes back further, such as a box or columns that finish their earlier pages only at their end, cannot stream. Stream without StrictStreaming to keep the pages until the end.");
            }
        }
    }
}
