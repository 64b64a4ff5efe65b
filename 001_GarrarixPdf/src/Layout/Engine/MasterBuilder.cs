
namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Fills in a <see cref="MasterSpec"/> as the fluent chain calls it. Knows how a master is put together; the public <see cref="IMasterBuilder"/> only says what it is asked.</summary>
internal sealed class MasterBuilder : IMasterBuilder
{
    private readonly MasterSpec spec;

    public MasterBuilder(MasterSpec spec) => this.spec = spec;

    /// <summary>The master described so far.</summary>
    public MasterSpec Spec => spec;

    /// <inheritdoc/>
    public IMasterBuilder Size(PageSize size)
    {
        spec.Size = size;
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Margin(double all)
    {
        // The value is checked before any side changes, so a rejected value leaves the old margins
        // in place.
        spec.Margins = Margins.Uniform(Margins.Check(all, nameof(all)));
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Margin(double? top = null, double? right = null, double? bottom = null, double? left = null, double? x = null, double? y = null)
    {
        spec.Margins = spec.Margins.With(top, right, bottom, left, x, y);
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder FirstPage(PageSize? size = null, double? marginTop = null, double? marginRight = null, double? marginBottom = null, double? marginLeft = null, double? x = null, double? y = null)
    {
        // The first page keeps what it does not change: start from what it had and lay the new sides over it.
        var over = spec.FirstPageMargins;
        var t = marginTop ?? y;   // y speaks for the vertical sides, x for the horizontal; each side overrides them.
        var n = marginRight ?? x;
        var b = marginBottom ?? y;
        var l = marginLeft ?? x;
        // A side left null keeps its earlier first-page value. FirstPage(y: 20, marginTop: 10) sets top
        // to 10 and bottom to 20 and leaves left and right unchanged.
        spec.FirstPageMargins = (
            Side(t, "top") ?? over.Top,
            Side(n, "right") ?? over.Right,
            Side(b, "bottom") ?? over.Bottom,
            Side(l, "left") ?? over.Left);
        // A null size keeps the earlier first-page size.
        spec.FirstPageSize = size ?? spec.FirstPageSize;
        return this;

        static double? Side(double? value, string name) => value is null ? null : Margins.Check(value.Value, name);
    }

    /// <inheritdoc/>
    public IMasterBuilder Header(System.Action<IContent> content)
    {
        // Odd and even pages get the same one, so their slots share its tree rather than copying it.
        var nodes = ContentBuilder.Build(content);
        // The first-page and last-page slots keep what they had.
        spec.HeaderOdd = nodes;
        spec.HeaderEven = nodes;
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Header(System.Action<IContent>? first = null, System.Action<IContent>? odd = null, System.Action<IContent>? even = null)
    {
        // A null argument keeps that slot as it was, so Header(odd: h) leaves the first-page and
        // even headers alone. This overload never touches the last-page slot.
        spec.HeaderFirst = first is null ? spec.HeaderFirst : ContentBuilder.Build(first);
        spec.HeaderOdd = odd is null ? spec.HeaderOdd : ContentBuilder.Build(odd);
        spec.HeaderEven = even is null ? spec.HeaderEven : ContentBuilder.Build(even);
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Footer(System.Action<IContent> content)
    {
        var nodes = ContentBuilder.Build(content);
        spec.FooterOdd = nodes;
        spec.FooterEven = nodes;
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Footer(System.Action<IContent>? first = null, System.Action<IContent>? odd = null, System.Action<IContent>? even = null)
    {
        // As with headers, a null argument keeps its slot, and the last-page footer stays as it
        // was.
        spec.FooterFirst = first is null ? spec.FooterFirst : ContentBuilder.Build(first);
        spec.FooterOdd = odd is null ? spec.FooterOdd : ContentBuilder.Build(odd);
        spec.FooterEven = even is null ? spec.FooterEven : ContentBuilder.Build(even);
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Header(HeaderPages pages, System.Action<IContent> content)
    {
        // A null content throws here. With NotLast, odd and even pages get the new nodes, and a
        // last-page slot that is still null becomes an empty list, while one already set is kept.
        // An unknown pages value throws only after the content has been built.
        ArgumentNullException.ThrowIfNull(content);
        (spec.HeaderFirst, spec.HeaderOdd, spec.HeaderEven, spec.HeaderLast) = Slots(
            pages, ContentBuilder.Build(content), (spec.HeaderFirst, spec.HeaderOdd, spec.HeaderEven, spec.HeaderLast), nameof(pages));
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Footer(HeaderPages pages, System.Action<IContent> content)
    {
        // Follows the same slot rules as Header with pages.
        ArgumentNullException.ThrowIfNull(content);
        (spec.FooterFirst, spec.FooterOdd, spec.FooterEven, spec.FooterLast) = Slots(
            pages, ContentBuilder.Build(content), (spec.FooterFirst, spec.FooterOdd, spec.FooterEven, spec.FooterLast), nameof(pages));
        return this;
    }

    /// <summary>Puts a header or footer on the pages <paramref name="pages"/> names, leaving the pages it does not name keeping what they had.</summary>
    private static (IReadOnlyList<Node> First, IReadOnlyList<Node> Odd, IReadOnlyList<Node> Even, IReadOnlyList<Node> Last) Slots(
        HeaderPages pages, IReadOnlyList<Node> nodes, (IReadOnlyList<Node> First, IReadOnlyList<Node> Odd, IReadOnlyList<Node> Even, IReadOnlyList<Node> Last) slots, string name) => pages switch
        {
            HeaderPages.All => (slots.First, nodes, nodes, slots.Last),
            HeaderPages.First => (nodes, slots.Odd, slots.Even, slots.Last),
            HeaderPages.Odd => (slots.First, nodes, slots.Even, slots.Last),
            HeaderPages.Even => (slots.First, slots.Odd, nodes, slots.Last),
            HeaderPages.Last => (slots.First, slots.Odd, slots.Even, nodes),
            HeaderPages.NotLast => (slots.First, nodes, nodes, slots.Last ?? []),
            _ => throw new ArgumentOutOfRangeException(name, pages, "Choose the pages from HeaderPages: All, First, Odd, Even, Last or NotLast."),
        };

    /// <inheritdoc/>
    public IMasterBuilder Background(System.Action<ILayer> layer)
    {
        // Layers are appended, so each call adds after the ones from earlier calls, in call order.
        spec.Background.AddRange(LayerBuilder.Build(layer));
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Foreground(System.Action<ILayer> layer)
    {
        spec.Foreground.AddRange(LayerBuilder.Build(layer));
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Facing(bool facing = true)
    {
        spec.Facing = facing;
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Boxes(double bleed = 0, bool cropMarks = false, bool registrationMarks = false, bool colorBars = false, string? slug = null)
    {
        spec.Marks = ContentBuilder.Marks(bleed, cropMarks, registrationMarks, colorBars, slug);
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder BaselineGrid(double distance, bool show = false)
    {
        var step = ContentBuilder.NonNegative(distance, nameof(distance));
        // 0 turns the grid off and any step from 1 pt up is taken. A step in between, such as 0.5,
        // throws.
        if (step > 0 && step < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(distance), distance, $"A baseline grid is {1d} pt or more apart, or 0 to turn it off.");
        }
        spec.BaselineGrid = distance;
        // Show holds only for a grid that is on, so BaselineGrid(0, true) leaves it false.
        spec.ShowBaselineGrid = show && distance > 0;
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Fold(FoldKind kind, double? margin = null, bool guides = true)
    {
        spec.Fold = ContentBuilder.CheckFold(kind, margin, guides);
        return this;
    }

    /// <inheritdoc/>
    public IMasterBuilder Region(string name, double x, double y, double width, double height, Func<PageInfo, bool>? pages = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var box = new Rect(
            ContentBuilder.NonNegative(x, nameof(x)), ContentBuilder.NonNegative(y, nameof(y)),
            ContentBuilder.NonNegative(width, nameof(width)), ContentBuilder.NonNegative(height, nameof(height)));
        // Only first-of-section regions with this name, matched case-sensitively, are replaced.
        // The region added here is never first-of-section.
        spec.Regions.RemoveAll(r => r.FirstOfSection && string.Equals(r.Name, name, StringComparison.Ordinal));
        spec.Regions.Add(new MasterRegion(name, box, pages, false));
        return this;
    }
}
