using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Links tpl markup back to rendered geometry for the click-to-source workflow. One map per
/// template. Productions are recorded while the template is evaluated (<c>Add</c>), and
/// placeholder runs are recorded at resolution time (<c>AddPlaceholder</c>).
/// <list type="bullet">
///   <item>forward: <see cref="Locate(LayoutResult, AxtElement, String)" /> or
///         <see cref="Locate(LayoutResult, Int32, Int32, String)" /> return the fragments
///         produced at a source position;</item>
///   <item>reverse: <see cref="HitTest(LayoutResult, Int32, Double, Double)" /> returns the
///         topmost producing element under a page point, and <see cref="HitTestAll" /> the
///         whole stack. The per-page hit lists are cached against the last
///         <see cref="LayoutResult" /> queried.</item>
/// </list>
/// One element may map from several sites; <see cref="Locate(LayoutResult, AxtElement, String)" />
/// returns the union.
/// </summary>
public sealed class TemplateSourceMap
{
    private readonly List<TemplateSourceElement> _elements = [];
    private TemplateSourceElement[]? _snapshot = null;
    /// <summary>
    /// Keyed by reference identity. Only non-Flow depths are stored, and a missing entry reads as
    /// Flow. If an element is recorded more than once, its last non-Flow depth wins.
    /// </summary>
    private readonly Dictionary<ElementRef, MapDepth> _depths = new(ReferenceEqualityComparer.Instance);
    private readonly Lock _lock = new();

    /// <summary>
    /// <b>Positions over runs</b> (placeholder navigation): the runs planted at {} resolution,
    /// positioned at the placeholder TOKEN (not the host property element that reports the
    /// position) together with the ${} path or {|} expression the token came from -- so a slot's
    /// page rectangle answers the question the customer asks, "which piece of the data is this,
    /// and where is it?" (<see cref="LocatePlaceholders(LayoutResult, Int32?)"/>).
    /// </summary>
    private readonly List<TemplatePlaceholderSource> _placeholders = [];
    private TemplatePlaceholderSource[]? _placeholderSnapshot = null;

    /// <summary>
    /// The lookup indexes, built once per map state and reused across queries, so a linear
    /// scan over the whole map per query is avoided. Invalidated wholesale when the map
    /// grows and rebuilt on the next read.
    /// </summary>
    private Dictionary<(string Template, int Line, int Column), List<ElementRef>>? _byPosition = null;
    private Dictionary<ElementRef, List<TemplateSourceElement>>? _byElement = null;

    /// <summary>
    /// Hit-test lookup bins by page, and sorting each page's candidates by
    /// (depth, area) is the same pure computation repeated on every query.
    /// Memo it <b>against the layout it was built from</b> (reference-checked per query, so a
    /// relayout transparently rebuilds).
    /// </summary>
    private (LayoutResult Layout, Dictionary<int, List<(LayoutFragment Fragment, TemplateSourceElement Source)>> Pages)? _hits = null;

    /// <summary>A map for a parsed template; entries register at <paramref name="template"/> source identity.</summary>
    internal TemplateSourceMap(string template) => Template = template;

    /// <summary>The template source identity entries/positions are relative to.</summary>
    public string Template { get; }

    /// <summary>A point-in-time copy of every mapped production, in record order.</summary>
    public IReadOnlyList<TemplateSourceElement> Elements
    {
        // The array is reused until the next Add. Callers can iterate it outside the lock while
        // writers continue.
        get { using (_lock.EnterScope()) return _snapshot ??= [.. _elements]; }
    }

    /// <summary>
    /// Every planted placeholder run, in record order: each entry positions the run at its
    /// placeholder token and names the data path / expression it came from.
    /// </summary>
    public IReadOnlyList<TemplatePlaceholderSource> Placeholders
    {
        get { using (_lock.EnterScope()) return _placeholderSnapshot ??= [.. _placeholders]; }
    }

    /// <summary>
    /// Where each mapped placeholder actually LANDED in laid-out space: the run's
    /// fragments in <paramref name="layout" /> paired with their source, ordered by page
    /// (<paramref name="pageNumber" /> filters to that page of a paginated resolve).
    /// </summary>
    public IReadOnlyList<TemplatePlaceholderBox> LocatePlaceholders(LayoutResult layout, int? pageNumber = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var list = new List<TemplatePlaceholderBox>();
        // Iterates the snapshot, so a concurrent AddPlaceholder cannot disturb the loop.
        foreach (var p in Placeholders)
        {
            foreach (var fragment in layout[p.Element])
            {
                if (pageNumber.HasValue && fragment.PageNumber != pageNumber.Value) continue;
                list.Add(new TemplatePlaceholderBox(p, fragment));
            }
        }
        // OrderBy is stable: within a page, boxes stay in placeholder record order and then in
        // fragment order.
        return [.. list.OrderBy(b => b.PageNumber)];
    }

    /// <summary>
    /// Which placeholder the point (<paramref name="x" />, <paramref name="y" />) on
    /// <paramref name="pageNumber" /> lands on, or <c>null</c> for no placeholder there --
    /// the first located box whose bounds contain the point.
    /// </summary>
    public TemplatePlaceholderBox? HitTestPlaceholder(LayoutResult layout, int pageNumber, double x, double y)
    {
        // Placeholders carry no depth, so overlapping boxes resolve to the earliest recorded
        // placeholder, not the innermost one.
        foreach (var box in LocatePlaceholders(layout, pageNumber))
        {
            if (box.Bounds.Contains(x, y)) return box;
        }

        return null;
    }

    /// <summary>
    /// Forward query: every fragment the production planted by the named element produced --
    /// union over the several sites one element may have (see the type docs). Empty when the
    /// element never planted or produced nothing in <paramref name="layout" />.
    /// </summary>
    public IReadOnlyList<LayoutFragment> Locate(
        LayoutResult layout, Syntax.AxtElement element, string? template = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        var name = element.NameSpan;
        // Keys on the start of the element's name span, so it only finds entries recorded at
        // exactly that line and column.
        return Locate(layout, name.StartLine, name.StartColumn, template);
    }

    /// <summary>
    /// Forward query by source position, so computed structure no single template element
    /// names is locatable too. Template variants pass a different <paramref name="template"/>
    /// over the same positions. Fragments are ordered by page.
    /// </summary>
    public IReadOnlyList<LayoutFragment> Locate(
        LayoutResult layout, int line, int column, string? template = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // A null template means this map's own template identity.
        template ??= Template;
        var result = new List<LayoutFragment>();
        if (BuildPositionIndex().TryGetValue((template, line, column), out var refs))
        {
            // One position can hold several productions, such as one per loop iteration, and their
            // fragments are concatenated.
            foreach (var elementRef in refs) result.AddRange(layout[elementRef]);
        }

        // List.Sort is not stable, so only page order is promised, not the order within a page.
        result.Sort((a, b) => a.PageNumber.CompareTo(b.PageNumber));
        return result;
    }

    /// <summary>
    /// Reverse query: the topmost mapped production whose fragment on
    /// <paramref name="pageNumber" /> contains (<paramref name="x" />, <paramref name="y" />) --
    /// the click-to-source gesture ("which template element produced what you clicked"). When
    /// nodes share one extent, the most specific (smallest-area) hit wins.
    /// </summary>
    public TemplateSourceElement? HitTest(LayoutResult layout, int pageNumber, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // When no fragment contains the point, FirstOrDefault yields the default tuple, whose
        // Source is null, so a miss returns null rather than throwing.
        return Pages(layout).TryGetValue(pageNumber, out var hits)
            ? hits.FirstOrDefault(h => h.Fragment.Bounds.Contains(x, y)).Source
            : null;
    }

    /// <summary>
    /// Every production whose fragment on <paramref name="pageNumber" /> contains the point,
    /// in stack order (depth, then smallest area) -- the
    /// OVERLAP case the single <see cref="HitTest" /> deliberately collapses. Empty when
    /// nothing produced there (or the page is unknown to <paramref name="layout" />).
    /// </summary>
    public IReadOnlyList<TemplateSourceElement> HitTestAll(
        LayoutResult layout, int pageNumber, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return Pages(layout).TryGetValue(pageNumber, out var hits)
            ? hits.Where(h => h.Fragment.Bounds.Contains(x, y))
                  .Select(h => h.Source).Distinct().ToList()
            : [];
    }

    /// <summary>
    /// The inverse index by layout artifact: the mapped production whose element produced
    /// <paramref name="item" />. First match in the item's element order;
    /// <see cref="FindAll" /> when every site matters.
    /// </summary>
    public TemplateSourceElement? Find(DisplayItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var byElement = ByElement();
        return item.Elements
            .Select(e => byElement.TryGetValue(e, out var sources) ? sources[0] : null)
            .FirstOrDefault(s => s is not null);
    }

    /// <summary>Every mapped production the artifact descends from (deduplicated, given order).</summary>
    public IReadOnlyList<TemplateSourceElement> FindAll(DisplayItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var byElement = ByElement();
        var result = new List<TemplateSourceElement>();
        foreach (var e in item.Elements)
        {
            if (!byElement.TryGetValue(e, out var sources)) continue;
            foreach (var s in sources)
            {
                // Contains uses record value equality, which also collapses equal records reached
                // through different elements of the item.
                if (!result.Contains(s)) result.Add(s);
            }
        }

        return result;
    }

    internal void Add(SourcePos pos, string name, ElementRef element, MapDepth depth = MapDepth.Flow)
    {
        using (_lock.EnterScope())
        {
            _elements.Add(new(pos.Template, pos.Line, pos.Column, name, element));
            // Flow is never written, so adding an element again at Flow leaves any earlier
            // non-Flow depth in place.
            if (depth != MapDepth.Flow) _depths[element] = depth;
            // Every derived view reads _elements, so all of them are dropped together. They are
            // rebuilt lazily by the next read. Built indexes are replaced, never mutated, so
            // dictionaries already handed to callers stay consistent.
            _snapshot = null;
            _byPosition = null;
            _byElement = null;
            _hits = null;
        }
    }

    /// <summary>
    /// Record a run planted at a placeholder site -- positioned at the placeholder
    /// token (NOT the host property element the rest of the map is keyed by), carrying the
    /// ${} path / {|} expression it was resolved from.
    /// </summary>
    internal void AddPlaceholder(SourcePos pos, string path, ElementRef run)
    {
        using (_lock.EnterScope())
        {
            _placeholders.Add(new(pos.Template, pos.Line, pos.Column, path, run));
            // Only the placeholder snapshot is cleared, because the position, element and hit
            // indexes never read _placeholders.
            _placeholderSnapshot = null;
        }
    }

    private Dictionary<(string Template, int Line, int Column), List<ElementRef>> BuildPositionIndex()
    {
        using (_lock.EnterScope())
        {
            if (_byPosition is null)
            {
                var index = new Dictionary<(string Template, int Line, int Column), List<ElementRef>>();
                foreach (var e in _elements)
                {
                    // The key includes the template, so variants sharing line and column positions
                    // stay separate. Template strings compare ordinally.
                    var key = (e.Template, e.Line, e.Column);
                    if (!index.TryGetValue(key, out var refs))
                    {
                        index[key] = refs = [];
                    }

                    refs.Add(e.Element);
                }

                _byPosition = index;
            }

            // Callers read the returned dictionary outside the lock. This is sound only because
            // Add replaces the field instead of editing the dictionary.
            return _byPosition;
        }
    }

    private Dictionary<ElementRef, List<TemplateSourceElement>> ByElement()
    {
        using (_lock.EnterScope())
        {
            if (_byElement is null)
            {
                // Entries keep record order, which is what Find's first match relies on.
                var index = new Dictionary<ElementRef, List<TemplateSourceElement>>();
                foreach (var e in _elements)
                {
                    if (!index.TryGetValue(e.Element, out var list))
                    {
                        index[e.Element] = list = [];
                    }

                    list.Add(e);
                }

                _byElement = index;
            }

            return _byElement;
        }
    }

    /// <summary>Fragments binned by page, in stack order within each page, memoized against the layout.</summary>
    private Dictionary<int, List<(LayoutFragment Fragment, TemplateSourceElement Source)>> Pages(LayoutResult layout)
    {
        using (_lock.EnterScope())
        {
            // The cache holds one layout at a time, compared by reference. A new LayoutResult
            // always rebuilds, even with identical content, and alternating between two layouts
            // rebuilds on every switch. Add also clears it, so the map never outgrows the cached
            // bins.
            if (_hits is ({ } cached, var pages) && ReferenceEquals(cached, layout))
            {
                return pages;
            }

            pages = [];
            foreach (var source in _elements)
            {
                foreach (var fragment in layout[source.Element])
                {
                    // Pages are created only when a fragment lands on them, so an unknown page
                    // misses the TryGetValue in HitTest and HitTestAll.
                    if (!pages.TryGetValue(fragment.PageNumber, out var list)) pages[fragment.PageNumber] = list = [];

                    list.Add((fragment, source));
                }
            }

            // Stack order per page: depth first (deeper records answer first),
            // area second so equal-depth overlaps still prefer the inner hit.
            foreach (var pageNumber in pages.Keys.ToList())
            {
                // OrderBy is stable, so records tied on depth and area keep record order. For
                // example, a 100x20 box (area 2000) is tried before an enclosing 300x400 box (area
                // 120000) at the same depth.
                pages[pageNumber] = pages[pageNumber].OrderByDescending(
                    h => _depths.TryGetValue(h.Source.Element, out var d) ? d : MapDepth.Flow)
                    .ThenBy(h => h.Fragment.Bounds.Width * h.Fragment.Bounds.Height).ToList();
            }

            _hits = (layout, pages);
            return pages;
        }
    }
}

/// <summary>
/// One source-map entry: the template element's source position and the engine production it
/// produced while that element was being interpreted -- anchored at production
/// time, so per-iteration productions stay distinct.
/// </summary>
public sealed record TemplateSourceElement(string Template, int Line, int Column, string Name, ElementRef Element);

/// <summary>
/// A placeholder's run planted at {} resolution, positioned where the placeholder stands in
/// the template SOURCE rather than at its host property element, so navigation reaches the
/// DATA TOKEN, not its property wrapper. <paramref name="Path"/> is the ${}/annotated path as
/// written, <paramref name="Element"/> the run the token bound as.
/// </summary>
public sealed record TemplatePlaceholderSource(string Template, int Line, int Column, string Path, ElementRef Element);

/// <summary>
/// A <see cref="TemplatePlaceholderSource"/> where it LANDED in laid-out space:
/// one per fragment its run occupies -- <see cref="Bounds"/> is the rectangle an editing
/// tool highlights (on <see cref="PageNumber"/>). More than one fragment per
/// placeholder is normal (long values wrap/split across lines or pages).
/// </summary>
public sealed record TemplatePlaceholderBox(
    TemplatePlaceholderSource Placeholder, LayoutFragment Fragment)
{
    /// <summary>The ${}/annotated path the slot carries (delegates to <see
    /// cref="Placeholder"/>).</summary>
    public string Path => Placeholder.Path;

    /// <summary>The page of <see cref="Fragment"/>.</summary>
    public int PageNumber => Fragment.PageNumber;

    /// <summary>The rectangle on <see cref="PageNumber"/> -- the slot's target.</summary>
    public LayoutBox Bounds => Fragment.Bounds;
}
