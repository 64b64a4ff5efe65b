using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Fonts;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// A named, chosen difference between a font that is present and a letter it is missing:
/// a code point and the face that draws it instead. It is a value, and two
/// with the same code point, font, and face are the same thing.
/// </summary>
internal readonly record struct StandardFallback(int CodePoint, string Font, string Face);

/// <summary>
/// Per-node diagnostics raised while a layout is being measured, kept per content node
/// rather than as one field on a sink, and read out once, at the end, in a stable order.
/// </summary>
/// <remarks>
/// Keyed by reference identity, so two distinct copies of a node that hold equal content are
/// reported separately, and setting a finding for a key replaces the one set before for it.
/// </remarks>
internal sealed class LayoutReports
{
    /// <summary>
    /// One sink per thread, so layouts running on different threads never mix their findings. While
    /// it is null, Set records nothing.
    /// </summary>
    [ThreadStatic]
    private static LayoutReports? _current;

    internal static LayoutReports? Current
    {
        get => _current;
        set => _current = value;
    }

    private readonly Dictionary<object, Entry> _entries =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Record a finding against a node, or clear it when <paramref name="message"/> is null. Setting null
    /// is how a type clears its own previous finding after a measurement that did not produce one.
    /// </summary>
    internal static void Set(object key, LayoutDiagnosticKind kind, string element, string? message, bool error = false)
    {
        // Without an installed sink a finding is dropped rather than raised, so measuring outside
        // a reported layout costs nothing.
        var reports = _current;
        if (reports is null)
        {
            return;
        }

        if (message is null)
        {
            // Clearing a node that has no finding does nothing.
            reports._entries.Remove(key);
        }
        else
        {
            // Only the finding from a node's latest measurement survives; an earlier one for the
            // same node is overwritten.
            reports._entries[key] = new Entry(kind, element, message, error);
        }
    }

    /// <summary>
    /// The findings as diagnostics, in a stable order: grouped by kind and element, with
    /// a group's distinct messages sorted, so the same document always reads the same way.
    /// </summary>
    /// <exception cref="LayoutOverflowException">
    /// Raised instead, for a finding marked as an error.
    /// </exception>
    internal IReadOnlyList<LayoutDiagnostic> Diagnostics()
    {
        // One error finding outweighs every warning. The one raised is the first met in dictionary
        // enumeration, not in the sorted order below.
        var error = _entries.Values.FirstOrDefault(e => e.Error);
        if (error is not null)
        {
            throw new LayoutOverflowException(error.Message);
        }

        var reports = new List<LayoutDiagnostic>();
        // GroupBy keeps the order in which groups were first seen, and OrderBy is stable, so two
        // elements of the same kind stay in that order. For example, messages "b", "a", "b" for
        // one kind and element become a single diagnostic reading "a b".
        reports.AddRange(_entries.Values
            .GroupBy(e => (e.Kind, e.Element))
            .OrderBy(g => g.Key.Kind)
            .Select(g => new LayoutDiagnostic(g.Key.Kind, ElementRef.Anonymous(g.Key.Element),
                string.Join(" ", g.Select(e => e.Message).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)))));
        return [.. reports];
    }

    private sealed record Entry(LayoutDiagnosticKind Kind, string Element, string Message, bool Error);
}

/// <summary>
/// The streaming decision of one layout. A streamed document hands its pages, in number
/// order, to <see cref="Sink"/> as the layout moves past them. A feature that needs the
/// finished page list records a <see cref="Reason"/> here, which is reported, or raised
/// as an error under strict streaming.
/// </summary>
internal sealed class LayoutStreaming
{
    /// <summary>
    /// Every streaming diagnostic shares this one element.
    /// </summary>
    private static readonly ElementRef Element = ElementRef.Anonymous("Streaming");

    public bool Strict { get; init; }
    public IPageSink? Sink { get; init; }

    public string? Reason { get; set; }

    public LayoutDiagnostic? Diagnostic
    {
        get
        {
            var reason = Reason;
            return reason is null
                ? null
                : new LayoutDiagnostic(LayoutDiagnosticKind.BufferedLayout, Element,
                    "The document was laid out in several passes, not in one, because " + reason +
                    " needs the finished page list. Leave it out to lay the document out in one pass, or set d.StrictStreaming() to make this an error.");
        }
    }

    public void ThrowIfStrict()
    {
        // Only strict streaming throws. Otherwise a reason just lays the document out in several
        // passes and is reported through Diagnostic.
        if (Strict && Reason is { } reason)
        {
            throw new InvalidOperationException(
                "The document cannot be laid out in one pass for streaming (StrictStreaming): " + reason +
                " needs the finished page list. Leave it out, or turn strict streaming off to lay the document out in several passes.");
        }
    }

    /// <summary>
    /// What, in this layout, stops the layout offering its pages one at a time, or
    /// null where nothing does. The non-streaming features are the ones that read the
    /// finished page list rather than one page on its way past.
    /// </summary>
    /// <remarks>
    /// The masters, the parts and the overlay are each scanned down into their nested
    /// content; a part or an item of a type this scan does not know holds nothing back.
    /// </remarks>
    public static string? Scan(DocumentSpec spec, IReadOnlyList<LayerItem> overlay)
    {
        // The first reason found is the one reported, so the order of these checks sets which
        // feature the message names. Any story at all is checked first.
        if (spec.Stories.Count > 0)
        {
            return "a story";
        }

        // The default master is scanned before the named ones.
        foreach (var master in spec.Masters.Values.Prepend(spec.DefaultMaster))
        {
            // A last-page header or footer has to know which page is last.
            if (master.HasLastPage)
            {
                return "the last-page header or footer of " + master.Describe();
            }

            // The ?? chain stops at the first area that gives a reason.
            var found = Scan(master.HeaderFirst) ?? Scan(master.HeaderOdd) ?? Scan(master.HeaderEven) ??
                Scan(master.FooterFirst) ?? Scan(master.FooterOdd) ?? Scan(master.FooterEven) ??
                Scan(master.Background) ?? Scan(master.Foreground);
            if (found is not null)
            {
                return found;
            }
        }

        foreach (var part in spec.Parts)
        {
            var found = part switch
            {
                SectionSpec section => section.Rules?.Last is not null
                    ? "a last-page master (PageMasters.Last)"
                    : Scan(section.Content) ?? Scan(section.Background),
                FixedPageSpec fixedPage => Scan(fixedPage),
                SpreadSpec => "a spread",
                _ => null,
            };
            if (found is not null)
            {
                return found;
            }
        }

        return Scan(overlay);
    }

    /// <summary>
    /// Whether a field reads something only the finished page list knows.
    /// </summary>
    public static bool NeedsPages(FieldSpec field) =>
        field.Kind is FieldKind.PageCount or FieldKind.SectionPageCount or FieldKind.PageOf or FieldKind.LastPageOf
            or FieldKind.RunningHeading or FieldKind.FirstMark or FieldKind.LastMark or FieldKind.PageSum
            or FieldKind.CarriedSum or FieldKind.RunningSum or FieldKind.Sum or FieldKind.Metadata
            or FieldKind.Computed or FieldKind.Footnote or FieldKind.SideNote or FieldKind.PageOfEntry
            or FieldKind.IndexPages or FieldKind.SectionFirstPage or FieldKind.SectionLastPage;

    /// <summary>
    /// How a field is named in a streaming reason.
    /// </summary>
    public static string Describe(FieldSpec field) => field.Kind switch
    {
        FieldKind.Footnote => "a footnote",
        FieldKind.SideNote => "a side note",
        _ => "the field {" + field.Name + "}",
    };

    private static string? Scan(FixedPageSpec page)
    {
        var found = Scan(page.Content) ?? Scan(page.Layers);
        if (found is not null)
        {
            return found;
        }

        foreach (var panel in page.Panels)
        {
            if (Scan(panel.Content) is { } inPanel)
            {
                return inPanel;
            }
        }

        return null;
    }

    /// <summary>
    /// What, among the overlay items and the items that belong to every part, prevents the layout from
    /// getting the document's evidence in one pass, or null when nothing does. Placed content is scanned
    /// into; any other item holds nothing back.
    /// </summary>
    private static string? Scan(IReadOnlyList<LayerItem> items)
    {
        // A null list is treated as empty.
        foreach (var item in items ?? [])
        {
            var found = item switch
            {
                PlaceLayerItem place when place.Avoid => "content placed with avoid: true",
                PlaceLayerItem place => Scan(place.Content),
                RelativeLayerItem relative => "content placed relative to an element (" + relative.Describe() + ")",
                _ => null,
            };
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// What, among the overlay and the layers of the masters and the parts, draws with the number
    /// of pages of its part, or null when nothing does.
    /// </summary>
    public static string? ScanRelease(DocumentSpec spec, IReadOnlyList<LayerItem> overlay)
    {
        // Unlike Scan, this looks only at top-level layer items and not into nested content.
        // Spreads add nothing.
        var items = overlay.AsEnumerable();
        foreach (var master in spec.Masters.Values.Prepend(spec.DefaultMaster))
        {
            items = [.. items, .. master.Background, .. master.Foreground];
        }

        foreach (var part in spec.Parts)
        {
            items = part switch
            {
                SectionSpec section => [.. items, .. section.Background],
                FixedPageSpec fixedPage => [.. items, .. fixedPage.Layers],
                _ => items,
            };
        }

        // Only the items that draw with the part's total.
        return items.Any(item => item is CanvasLayerItem { PartDraw: not null })
            ? "an inserter code or OMR marks, which draw with the number of pages of their part"
            : null;
    }

    /// <summary>
    /// What, among the content nodes, prevents the layout from getting the document's evidence in one
    /// pass, or null when nothing does. Nodes that carry nested content are scanned into.
    /// </summary>
    internal static string? Scan(IReadOnlyList<Node> nodes)
    {
        // Recursion depth follows content nesting. Very deep nesting throws
        // InsufficientExecutionStackException instead of overflowing the stack.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        foreach (var node in nodes ?? [])
        {
            var found = Scan(node);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    private static string? Scan(Node node)
    {
        var found = node switch
        {
            TextNode text => Scan(text.Spans),
            DropCapNode dropCap => Scan(dropCap.Paragraph.Spans),
            BoxNode box => Scan(box.Children),
            IndentNode indent => Scan(indent.Children),
            PlaceNode place => Scan(place.Children),
            ContainerNode container => Scan(container.Children),
            ColumnsNode columns => Scan(columns.Children),
            SpanColumnsNode spanColumns => Scan(spanColumns.Children),
            FloatNode float_ => Scan(float_.Children),
            ShapeNode shape => Scan(shape.Children),
            BackdropNode backdrop => Scan(backdrop.Children),
            RotateNode rotate => Scan(rotate.Children),
            FirstFitNode choice => choice.Choices.Select(Scan).FirstOrDefault(r => r is not null),
            OnThisPageNode onThisPage => Scan(onThisPage.Items),
            TableNode table => Scan(table.Spec),
            TocNode => "a table of contents",
            RelativeNode rel => "content placed relative to an element (" + rel.Describe() + ")",
            _ => null,
        };
        return found;
    }

    private static string? Scan(IReadOnlyList<TextSpan> spans)
    {
        foreach (var span in spans)
        {
            if (span.Field is { } field && NeedsPages(field))
            {
                return Describe(field);
            }
        }

        return null;
    }

    private static string? Scan(TableSpec table)
    {
        // Every row group is scanned, and the first reason in this order is reported. Grid cells
        // come after them.
        foreach (var rows in new[] { table.Head, table.LoadedBody, table.Foot, table.Carried, table.Brought })
        {
            foreach (var row in rows)
            {
                if (Scan(row.Cells) is { } found)
                {
                    return found;
                }
            }
        }

        return table.GridCells is { } gridCells ? Scan(gridCells) : null;
    }

    private static string? Scan(IReadOnlyList<CellSpec> cells)
    {
        foreach (var cell in cells)
        {
            if (Scan(cell.Content) is { } found)
            {
                return found;
            }
        }

        return null;
    }
}
