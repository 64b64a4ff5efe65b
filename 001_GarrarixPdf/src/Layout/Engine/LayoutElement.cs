using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The page a laid-out content block was drawn onto, as its draw method receives it.</summary>
internal sealed class ElementDrawContext : IDrawContext
{
    /// <summary>
    /// Canvas and Page are read through Render on each access, so they always reflect that render
    /// context.
    /// </summary>
    public ElementDrawContext(RenderContext render) => Render = render;

    public PdfCanvas Canvas => Render.Canvas;

    public PageInfo Page => Render.Page;

    public RenderContext Render { get; }

    /// <summary>
    /// Left at its default unless set when the context is created.
    /// </summary>
    public StructNode Tag { get; init; }

    /// <summary>
    /// Fonts are resolved by the render's renderer and are not cached here.
    /// </summary>
    public PdfFont Font(OpenTypeFont font) => Render.Renderer.Font(font);
}

/// <summary>
/// The page under construction while layout measures and places content onto it.
/// </summary>
/// <param name="info">The page being laid out — its <c>Number</c> is 1-based.</param>
/// <param name="fields">The evaluator for the page's fields; may be <c>null</c>.</param>
/// <param name="index">The zero-based index to read the page's fields at — overrides <c>info.Number − 1</c> when not negative.</param>
internal sealed class PageContext
{
    private int _pageIndex;

    public PageContext(LaidOutPage page, PageInfo info, Rect placementBox, TextContext text, FieldEvaluator fields = null, int index = -1)
    {
        // A negative index means FieldPage falls back to the page number.
        _pageIndex = index;
        Page = page;
        Fields = fields;
        Text = text;
        Info = info;
        PlacementBox = placementBox;
        // Each page context starts with an empty map, so balanced-column measurements never carry
        // over from another page.
        Balances = new Dictionary<Layouter.BalanceKey, double>();
    }

    public LaidOutPage Page { get; }
    public FieldEvaluator Fields { get; }
    /// <summary>
    /// With Number 3 and index −1 this reads field page 2, and with index 5 it reads field page 5.
    /// It is evaluated on every access.
    /// </summary>
    public FieldPage FieldPage => Page.FieldPage(_pageIndex >= 0 ? _pageIndex : Info.Number - 1);
    public TextContext Text { get; }
    public PageInfo Info { get; }

    /// <summary>The area boxes are placed against on this page.</summary>
    public Rect PlacementBox { get; }

    /// <summary>The measured layout of each balanced column group on this page, keyed by group.</summary>
    internal Dictionary<Layouter.BalanceKey, double> Balances { get; }

    /// <summary>Natural widths measured on this page, allocated on first use.</summary>
    internal Dictionary<Layouter.NaturalKey, Layouter.NaturalWidth> NaturalWidths
        => _naturalWidths ??= new Dictionary<Layouter.NaturalKey, Layouter.NaturalWidth>();
    /// <summary>
    /// Stays null until NaturalWidths is first read, so pages that measure nothing never allocate
    /// it.
    /// </summary>
    private Dictionary<Layouter.NaturalKey, Layouter.NaturalWidth>? _naturalWidths;
}

/// <summary>A container still being filled: where its content starts, how much room it has, the areas reserved in it so
/// far, and what has been drawn in it.</summary>
internal sealed class Region
{
    /// <summary>
    /// Null until the first Exclude or a non-empty init, so regions without exclusions carry no
    /// list.
    /// </summary>
    private List<Rect> _exclusions;

    /// <summary>Reserves <paramref name="area"/> exactly as given, so content laid out later in this region can keep clear of it.</summary>
    public void Exclude(Rect area) => (_exclusions ??= new List<Rect>()).Add(area);

    /// <summary>The left edge content starts at.</summary>
    public required double Left { get; init; }

    /// <summary>The width left to fill.</summary>
    public required double Width { get; init; }

    /// <summary>The top edge.</summary>
    public required double Top { get; init; }

    /// <summary>The bottom edge the content must stop short of.</summary>
    public required double Bottom { get; set; }

    /// <summary>The page this region lies on.</summary>
    public required PageContext Page { get; init; }

    /// <summary>The areas reserved so far in this region; empty when there are none.</summary>
    public IReadOnlyList<Rect> Exclusions
    {
        // Returns a shared empty array rather than allocating a list just to report that there are
        // none.
        get => _exclusions ?? (IReadOnlyList<Rect>)Array.Empty<Rect>();
        // Copies the given list, so later Exclude calls never write into the caller's collection.
        // An empty one stays null.
        init => _exclusions = value.Count == 0 ? null : value.ToList();
    }

    /// <summary>What is drawn in this region's normal flow, in order.</summary>
    public required List<Drawn> Items { get; init; }

    /// <summary>Content laid out with absolute positioning.</summary>
    public required List<Drawn> Absolute { get; init; }

    /// <summary>Fixed content, drawn above everything else.</summary>
    public required List<Drawn> Overlays { get; init; }

    /// <summary>The step positions in this region are rounded to; <c>0</c> where there is none.</summary>
    public double GridStep { get; init; }

    /// <summary>Where the steps of <see cref="GridStep"/> start.</summary>
    public double GridOrigin { get; init; }

    /// <summary>The right edge — <see cref="Left"/> plus <see cref="Width"/>.</summary>
    public double Right => Left + Width;
}

/// <summary>What hands out the regions content flows through.</summary>
internal interface IRegionHost
{
    /// <summary>Whether content may break from one of this host's regions to the next.</summary>
    bool CanBreak { get; }

    /// <summary>Whether this host's regions reserve a page's notes area.</summary>
    bool ReservesNotes { get; }

    /// <summary>The next region, under <paramref name="master"/>.</summary>
    Region Next(string master);

    /// <summary>A fresh region under <paramref name="master"/>, starting a section over.</summary>
    Region Restart(string master);

    /// <summary>Whether <see cref="InsertBlank"/> can add pages.</summary>
    bool CanAddBlankPages => false;

    /// <summary>A blank page under <paramref name="master"/>, optionally suppressing the master's own content.</summary>
    Region InsertBlank(string master, bool suppressMasterContent) => throw new InvalidOperationException("This region cannot add a blank page.");

    /// <summary>
    /// A new section's region: the next one, or, when <paramref name="restart"/>, a fresh one under <paramref name="master"/>.
    /// </summary>
    Region NewSection(string master, bool restart) => restart ? Restart(master ?? throw new InvalidOperationException("A restart needs a master.")) : Next(master);

    /// <summary>Whether this host's regions cover the whole region width.</summary>
    bool IsWholeRegion => true;
}
