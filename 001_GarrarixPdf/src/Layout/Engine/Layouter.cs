using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The line-by-line laying out of one region: text, boxes, fields, tables, containers and float
/// avoidance.
/// </summary>
internal sealed partial class Layouter
{
    public const double Epsilon = 1e-6;

    /// <summary>Room between a spanning heading and the rest of the block.</summary>
    public const double HeaderGap = 6;

    /// <summary>
    /// Clearance around a floated region, exclusions and avoided areas, so text does not sit against
    /// them.
    /// </summary>
    public const double AvoidStandoff = 4;

    /// <summary>A generous ceiling; a body that lays nothing new by the end of it has run away.</summary>
    private const int MaxSteps = 1_000_000;

    // The page-skip terminator. An absolutely- or fixed-positioned container that links to the
    // next page can reopen forever. Each link opens a container, which can no longer fit on the next
    // page, which links onward. After MaxSkippedPages empty pages in a row, give up and let the
    // container overflow instead of paging forever.
    private const int MaxSkippedPages = 8;

    private readonly IRegionHost _host;
    private readonly List<string> _path;
    private string? _pathText;
    private TextStyle _style;
    private Region _region;
    private double _y;
    private double _fillHeight;
    private TextNode? _heading;
    private StructureEntry? _entry;
    // The lowest a float in this region reaches, which can lie below where the running text has
    // got to. ContentBottom takes the larger of the two.
    private double _floatBottom;
    private List<(int Index, FieldSpec Spec)>? _markers;
    private int _nextMarker;
    private List<(ElementRef Target, int From)>? _openAreas;
    private int _steps;
    private int _absoluteAtStart;
    private int _overlaysAtStart;
    private LaidOutPage _afterBlankPage;
    private HashSet<Group>? _restartGroups;
    private int _skippedPages;
    private double _indent;
    private double _firstIndent;
    private double _restIndent;
    private double _baseIndent;
    private bool _noIndent;
    private double _rightInset;
    private StyleRequest? _resolvedRequest;
    private StyleProps? _resolvedProps;
    private double _edgeLeft;
    private double _edgeRight;
    private List<int>? _traceFrom;
    private const int MaxPlannedLines = 256;
    private const int LongGroup = 8;
    private GroupRun _groupRun;
    private KeptGroup _keptGroup;
    private Dictionary<TextNode, (double Width, double Height)>? _linesHeights;
    private string? _headingTitle;
    private int _paragraphLines;
    private int? _maxLines;
    private int _keptEnd;
    private bool _moreLines;
    private List<HardLine>? _hardLines;
    private int _hardIndex;
    private bool _justify;
    private Region? _linesRegion;
    private int _regionLines;
    private Region? _budgetRegion;
    private int? _lineBudget;

    private int _slot;
    private const int ShapeCentring = 4;
    private Region? _slotRegion;
    private double _bandBottom;
    private const double EllipseBand = 2;
    private const double DropCapGap = 0.4;
    private List<LineArea>? _lineAreas;

    /// <summary>
    /// Per thread, so trial layouts running on different threads do not share a nesting depth.
    /// </summary>
    [ThreadStatic]
    private static int _trialDepth;
    private const int SearchedTrialDepth = 1;
    private const double MaxSpread = 0.25;
    private const double LeaderGap = 4;
    private const double NumberGap = 6;
    private const double LevelIndent = 12;
    private const int MaxLeaderDots = 1000;
    internal const int MaxFieldAutoNesting = 10;
    private List<TransformFragment>? _transforms;
    private const double MinimumColumnEms = 6;
    private bool _atTop = true;
    private readonly List<OpenFragment> _open = new();
    private bool _afterBreak = true;
    private readonly List<ContainerState> _containers = new();
    private readonly List<(IReadOnlyList<Node>, int)> _runs = new();
    private int _slotCount = 1;
    private double _slotY = double.NaN;

    public Layouter(IRegionHost host, Region region, IEnumerable<string> path, TextStyle? style = null)
    {
        _host = host;
        _region = region;
        // Trace uses these counts as where this layouter's own output starts in the absolute and
        // overlay lists once the region has changed.
        _absoluteAtStart = region.Absolute.Count;
        _overlaysAtStart = region.Overlays.Count;
        _y = region.Top;
        _path = path.ToList();
        // With no style given, text starts from the page's root style.
        _style = style ?? region.Page.Text.Root;
    }

    /// <summary>True once this layouter has laid something that no longer fits its region.</summary>
    public bool Overflowed { get; private set; }

    /// <summary>The widest the laid content reaches, including the part that overflows.</summary>
    public double UsedWidth { get; private set; }

    /// <summary>Where the next thing would be laid - below what has been.</summary>
    public double Y => _y;

    public double ContentBottom => Math.Max(_y, _floatBottom);
    /// <summary>
    /// Cached. Every change to _path resets _pathText to null so the join is rebuilt.
    /// </summary>
    public string Path => _pathText ??= string.Join(" › ", _path);

    /// <summary>
    /// Measures content in a region of the given width and maximum height, with no host to break for.
    /// </summary>
    public static Measured Measure(IReadOnlyList<Node> nodes, double width, double maxHeight,
        PageContext page, IEnumerable<string> path, IReadOnlyList<Rect>? exclusions = null,
        TextStyle? style = null, double fillHeight = 0, bool atTop = true)
    {
        var region = MeasureRegion(width, maxHeight, page, exclusions);
        // NoBreakHost never breaks, so everything lands in this one region and anything past
        // maxHeight shows up as Overflowed.
        var layouter = new Layouter(NoBreakHost.Instance, region, path, style)
            { _fillHeight = fillHeight, _atTop = atTop };
        layouter.Run(nodes);
        // ContentBottom, not Y, so a float reaching below the text counts in the measured height.
        return new Measured(region.Items, layouter.ContentBottom, layouter.UsedWidth, layouter.Overflowed,
            region.Absolute, region.Overlays);
    }

    // Where a table would start laying: the table's spacing before plus its own StartHeight.
    private static double MeasureTableStart(TableNode node, double width, PageContext page,
        IEnumerable<string> path, TextStyle style, bool atTop)
    {
        var layouter = new Layouter(NoBreakHost.Instance,
            MeasureRegion(width, double.PositiveInfinity, page, null), path, style) { _atTop = atTop };
        var prepared = node.Prepare(layouter.Path);
        // Lengths are resolved against this width and text size before SpaceBefore is read.
        node.Spec.ResolveLengths(Math.Max(0, width), style.Size);
        layouter.AddSpace(node.Spec.SpaceBefore);
        // The region's top is 0, so _y here is just the space added before the table.
        return layouter._y + new TableRun(layouter, node.Spec, prepared).StartHeight();
    }

    /// <summary>
    /// A negative width is floored at 0; maxHeight may be infinite for an unbounded measure.
    /// </summary>
    private static Region MeasureRegion(double width, double maxHeight, PageContext page, IReadOnlyList<Rect>? exclusions) => new()
    {
        Left = 0,
        Width = Math.Max(0, width),
        Top = 0,
        Bottom = maxHeight,
        Page = page,
        Exclusions = exclusions ?? [],
        // A measured region holds nothing until the layouter measures it, so its drawn lists are
        // given up front here.
        Items = new List<Drawn>(),
        Absolute = new List<Drawn>(),
        Overlays = new List<Drawn>(),
    };

    /// <summary>Lays out a body of nodes into this region.</summary>
    public void Run(IReadOnlyList<Node> nodes) => Run(nodes, 0, nodes.Count);

    public void Run(IReadOnlyList<Node> nodes, int start, int end)
    {
        // Nested bodies re-enter Run through indents, span-columns and containers, so very deep
        // nesting throws InsufficientExecutionStackException here rather than overflowing the
        // stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        for (var index = start; index < end; index++)
        {
            var node = nodes[index];
            _path.Add(node.Describe());
            _pathText = null;
            // The stack of (body, index) pairs that AfterContainers walks outward.
            _runs.Add((nodes, index));
            var trace = LayoutTrace.Current;
            // Trace bookkeeping is skipped entirely when no trace is active.
            var started = trace == null ? null : _region;
            var items = started?.Items.Count ?? 0;
            var absolute = started?.Absolute.Count ?? 0;
            var overlays = started?.Overlays.Count ?? 0;
            var fromBefore = -1;
            if (started != null)
            {
                _traceFrom ??= [];
                // The stack of output starts is pushed per node. RemoveRange drops this entry and
                // anything nested calls left above it, even if they did not pop their own.
                fromBefore = _traceFrom.Count;
                _traceFrom.Add(items);
            }
            // Keeps with the next node are only arranged where the host can break and content
            // already sits in the region. At the top they apply only to a trial host that asks for
            // them.
            if (node is TextNode or BoxNode && _host.CanBreak && !_atTop)
                KeepWithNext(nodes, index, false);
            else if (node is TextNode or BoxNode && _atTop && _host is TrialHost { KeepsAtTop: true })
                KeepWithNext(nodes, index, true);
            var (left, right) = MarginsOf(node);
            if (left == 0 && right == 0)
                LayNode(node);
            else
            {
                var before = UsedWidth;
                _indent += left;
                _rightInset += right;
                // The finally restores both insets even when laying the node throws, so the
                // caller's indent stays intact.
                try { LayNode(node); }
                finally { _indent -= left; _rightInset -= right; }
                // The right margin counts toward the used width only when this node widened it.
                // Example: before 100, after 120 and right 10 give 130.
                if (right > 0 && UsedWidth > before) UsedWidth += right;
            }
            if (started != null)
            {
                Trace(trace!, started, items, absolute, overlays);
                _traceFrom!.RemoveRange(fromBefore, _traceFrom.Count - fromBefore);
            }
            // The memo must never serve a different node than the one it was filled for.
            _resolvedRequest = null;
            _resolvedProps = null;
            _path.RemoveAt(_path.Count - 1);
            _pathText = null;
            _runs.RemoveAt(_runs.Count - 1);
        }
    }

    // The index into the region's list that this layouter's own output starts at.
    private int TraceFrom => _traceFrom is { Count: > 0 } froms
        ? Math.Min(froms[^1], _region.Items.Count)
        : _region.Items.Count;

    // Stamps the path onto everything this step added, in the region it started in and, when the
    // region has changed since, in the current one from where this layouter's output starts.
    private void Trace(LayoutTrace trace, Region started, int items, int absolute, int overlays)
    {
        var path = Path;
        trace.Tag(started.Items, items, path);
        trace.Tag(started.Absolute, absolute, path);
        trace.Tag(started.Overlays, overlays, path);
        // Only after a page or region change does the current region hold output the starting
        // region's counts do not cover.
        if (!ReferenceEquals(started, _region))
        {
            trace.Tag(_region.Items, TraceFrom, path);
            trace.Tag(_region.Absolute, _absoluteAtStart, path);
            trace.Tag(_region.Overlays, _overlaysAtStart, path);
        }
    }

    // Whether a node places layer items of its own.
    private static bool DrawsPlaced(Node node) =>
        node is OnThisPageNode { Items.Count: > 0 };

    // The first node with content that follows the enclosing wrappers (indent, container, box,
    // span-columns) this node is laid in, walking outward; null when a run is not a wrapper or
    // nothing with content follows.
    private Node? AfterContainers()
    {
        // Starts one below the top because the last entry is the node being laid now, not an
        // enclosing wrapper.
        for (var run = _runs.Count - 2; run >= 0; run--)
        {
            var (nodes, i) = _runs[run];
            if (nodes[i] is not (IndentNode or ContainerNode or BoxNode or SpanColumnsNode))
                return null;
            for (var index = i + 1; index < nodes.Count; index++)
            {
                var node = nodes[index];
                // Spaces, relative marks and appendix marks hold no content of their own, so the
                // search skips past them.
                if (node is not (SpaceNode or RelativeNode or AppendixNode))
                    return nodes[index];
            }
        }
        return null;
    }

    /// <summary>
    /// The effective properties of <paramref name="request"/> under the current path and the
    /// stylesheet, re-using the resolution made by <see cref="MarginsOf"/> when it was for this
    /// same request.
    /// </summary>
    private StyleProps ResolveStyle(StyleRequest request)
    {
        // The memo is spent on first use, so a second request for the same style goes back to the
        // stylesheet.
        if (_resolvedProps is { } memo && ReferenceEquals(_resolvedRequest, request))
        {
            _resolvedRequest = null;
            _resolvedProps = null;
            return memo;
        }

        return _region.Page.Text.Styles.Resolve(request, Path);
    }

    // A node's own left and right margin, resolved against this layout's width. A right one narrows
    // the line's end as the left one indents its start.
    private (double Left, double Right) MarginsOf(Node node)
    {
        var behind = node.Margins;
        var left = behind?.Left;
        var right = behind?.Right;
        var fontSize = _style.Size;
        StyleProps? direction = null; // the resolved widths of a block-level box, when it declares any

        // The stylesheet is only consulted when a side is left open and margins are styled, when a
        // block-level box may declare a width, or when an em margin needs the element's own size.
        // The resolved properties are kept for ResolveStyle, which is asked for the same request.
        if (node is TextNode or BoxNode)
        {
            var request = node is TextNode t ? t.Style : ((BoxNode)node).Style;
            var sheet = _region.Page.Text.Styles;
            var boxSizes = node is BoxNode && (request.Direct.HasWidths || request.BuiltIn != null || request.Classes != null);
            // && binds tighter than ||, so a box declaring sizes or an em margin resolves the
            // style even when both sides are set.
            if ((left == null || right == null) && (sheet.HasMargins || request.Direct.HasMargins) || boxSizes
                || left is { Unit: LengthUnit.Em } || right is { Unit: LengthUnit.Em })
            {
                var props = sheet.Resolve(request, Path);
                _resolvedRequest = request;
                _resolvedProps = props;
                // A margin given on the node itself wins; the stylesheet only fills a side left
                // open.
                left ??= props.MarginLeft;
                right ??= props.MarginRight;
                if (boxSizes && props.HasWidths) direction = props;
                // Only an em length needs the element's own size.
                if (left is { Unit: LengthUnit.Em } || right is { Unit: LengthUnit.Em })
                    fontSize = _style.Apply(props).Size;
            }
        }
        if (left == null && right == null && direction == null)
            return (0, 0);

        // Em margins on a node with no style request are spent in the size the text is set at.
        var width = Math.Max(0, _region.Width - _indent - _rightInset);
        double Points(Length? length)
        {
            var length_ = length is { } l && double.IsFinite(l.Value) ? l.ToPoints(width, fontSize) : double.NaN;
            // A missing, infinite or unresolvable margin counts as 0. Otherwise the margin is
            // clamped between the full width plus both insets on the negative side and the
            // available width on the positive side.
            return double.IsNaN(length_) ? 0 : Math.Clamp(length_, -width - _indent - _rightInset, width);
        }
        // A declared length in points, or otherwise when it is missing or does not resolve to a
        // finite one.
        double Of(Length? length, double otherwise)
        {
            var points = length is { } l ? l.ToPoints(width, fontSize) : double.NaN;
            return double.IsFinite(points) ? Math.Max(0, points) : otherwise;
        }
        var leftMargin = Points(left);
        var rightMargin = Points(right);
        // Negative margins pull the box out past its indent, but never past the edges.
        leftMargin = Math.Max(leftMargin, -Math.Max(0, _indent - _edgeLeft));
        rightMargin = Math.Max(rightMargin, -Math.Max(0, _rightInset - _edgeRight));
        // Positive margins never take more than the room there is, the left one first.
        var room = width - Math.Min(leftMargin, 0) - Math.Min(rightMargin, 0);
        leftMargin = Math.Min(leftMargin, room);
        rightMargin = Math.Min(rightMargin, room - Math.Max(leftMargin, 0));
        // A block-level box with a declared width: width, then max-width, then min-width settle its
        // content width, and the right margin takes up the rest.
        if (direction is { } declared)
        {
            // Example: width 300, no margins, Width 200 and MaxWidth 150 give content 150, so the
            // right margin grows by 150. MinWidth is applied last, so it beats MaxWidth. The right
            // margin is never reduced when content exceeds the free width.
            var free = Math.Max(0, width - leftMargin - rightMargin);
            var content = Of(declared.Width, free);
            content = Math.Min(content, Of(declared.MaxWidth, double.PositiveInfinity));
            content = Math.Max(content, Of(declared.MinWidth, 0));
            rightMargin += Math.Max(0, free - Math.Min(content, free));
        }
        return (leftMargin, rightMargin);
    }

    private void LayNode(Node node)
    {
        var refs = node.Refs;
        // Referenced nodes get a fragment opened around their output. Place and relative nodes,
        // and units that place their own items, are excluded; the unit marks its refs itself after
        // laying its items.
        var open = refs is { Count: > 0 } && node is not (PlaceNode or RelativeNode) && !DrawsPlaced(node)
            ? Open(node) : null;
        // A node's transform is opened before its content so the output it wraps contains it.
        var style = OpenTransform(node);
        var entry = TagScope.Enter(node);
        try
        {
            // Refs are registered only in a tagged, non-artifact scope that carries an index.
            if (refs is { Count: > 0 } && TagScope.Current is { IsArtifact: false, Index: { } index })
                index.Register(refs, TagScope.Current);

            switch (node)
            {
                case TextNode t:
                    LayText(t);
                    break;
                case SpaceNode s:
                    AddSpace(s.Height);
                    break;
                case BoxNode b:
                    LayBox(b);
                    break;
                case ElementNode e:
                    LayElement(e);
                    break;
                case TableNode t:
                    LayTable(t);
                    break;
                case IndentNode i:
                    var indent = IndentOf(i);
                    _indent += indent;
                    try { Run(i.Children); }
                    finally { _indent -= indent; }
                    break;
                case ContainerNode container:
                    LayContainer(container);
                    break;
                case PageBreakNode b:
                    Break(b.Master, b.To, b.SuppressMasterContent, b.NewSection);
                    break;
                case BlankPageNode blank:
                    AddBlankPage(blank.Master, blank.SuppressMasterContent);
                    break;
                case DynamicNode dynamic:
                    LayDynamic(dynamic);
                    break;
                case PlaceNode place:
                    LayPlace(place);
                    break;
                case RelativeNode relative:
                    _region.Items.Add(new RelativeMark(relative.Spec));
                    break;
                case AppendixNode: _region.Items.Add(new AppendixMark()); break;
                case TocNode toc:
                    LayToc(toc);
                    break;
                case LeaderNode leader:
                    LayLeader(leader);
                    break;
                case ColumnsNode columns:
                    LayColumns(columns);
                    break;
                case SpanColumnsNode spanColumns:
                    Run(spanColumns.Children);
                    break;
                case FloatNode fl:
                    LayFloat(fl);
                    break;
                case RotateNode rotate:
                    LayRotate(rotate);
                    break;
                case FirstFitNode firstFit:
                    LayFirstFit(firstFit);
                    break;
                case DropCapNode dropCap:
                    LayDropCap(dropCap);
                    break;
                case ShapeNode shape:
                    LayShape(shape);
                    break;
                case BackdropNode backdrop:
                    LayBackdrop(backdrop);
                    break;
                case EndnotesNode endnotes:
                    LayEndnotes(endnotes);
                    break;
                case OnThisPageNode unit:
                    // A unit marked for the first page only may land nowhere but there.
                    if (unit.FirstPageOnly is { } section && !_region.Page.Page.FirstOfSection)
                        throw new InvalidOperationException($"{section} lands on page {_region.Page.Info.Number}, which is not the first page of its flow or section ({Path}). The letter zones belong to the first page; on a later page the window would cover the body. Give every letter its own section: d.Letters(…) or d.Section(…) per letter, or a <flow> or <merge> per letter in a template.");
                    // The overlay count before this unit's items, so the bounds mark covers only
                    // what the unit added.
                    var deposited = _region.Overlays.Count;
                    foreach (var item in unit.Items)
                    {
                        var (drawn, area) = LayerLayout.Lay(item, _region.Page, _path, false);
                        if (drawn != null) _region.Overlays.Add(drawn);
                        // The area an item claims is kept clear of text, with the usual standoff.
                        if (area is { } a) _region.Overlays.Add(new AvoidAreaMark(a, item is PlaceLayerItem p
                            ? new(p.Wrap ?? TextWrap.Largest, p.Shape ?? FloatShape.Rectangle, p.Outline, AvoidStandoff)
                            : new(TextWrap.Largest, FloatShape.Rectangle, null, AvoidStandoff)));
                    }
                    if (unit.Refs is { Count: > 0 } spoken)
                        _region.Overlays.Add(DrawnBounds.Mark(spoken, _region.Overlays, deposited, ContentKind.Graphics,
                            new Rect(_region.Left + _indent, _y, Math.Max(0, _region.Width - _indent - _rightInset), 0),
                            source: unit, holdsChildren: true));
                    break;
                default:
                    throw new InvalidOperationException($"Unknown layout node {node.GetType().Name}.");
            }

            if (style != null) EndTransform(style);

            if (open != null)
            {
                // Removed from the open list before the final close, so closing cannot see it as
                // still open.
                _open.Remove(open);
                Close(open, final: true);
            }
        }
        finally
        {
            entry.Dispose();
        }
    }

    // The width a hard line takes: each fragment with the space after it, the last one less its hang.
    private static double LineWidth(HardLine line)
    {
        var fragments = line.Fragments;
        var width = 0d;
        for (var i = 0; i < fragments.Count; i++)
            width += i == fragments.Count - 1 ? fragments[i].Width - fragments[i].Hang
                : fragments[i].Width + fragments[i].SpaceWidth;
        return width;
    }
}
