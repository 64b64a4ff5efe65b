using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>One page master's named region on a page, optionally only on some pages and only on the first page of a section.</summary>
internal sealed record MasterRegion(string Name, Rect Area, Func<PageInfo, bool>? When, bool FirstOfSection);

/// <summary>A guidance standard's measured guides.</summary>
internal sealed record LetterGuideSet(string Standard, IReadOnlyList<InspectedGuide> Guides);

/// <summary>A page master: the page's size and margins, its headers and footers, its stamps and its named regions.</summary>
internal sealed class MasterSpec(string name)
{
    /// <summary>The master's name (null is the default master).</summary>
    public string? Name { get; } = name;

    /// <summary>The page size.</summary>
    public PageSize Size { get; set; } = PageSizes.A4;

    /// <summary>The body's reading margins.</summary>
    public Margins Margins { get; set; } = DefaultMargins;

    /// <summary>A first page's own body top.</summary>
    public double? FirstPageBodyTop { get; set; }

    /// <summary>The first page's own paper size.</summary>
    public PageSize? FirstPageSize { get; set; }

    /// <summary>The first page's own margins, in sides order.</summary>
    public (double? Top, double? Right, double? Bottom, double? Left) FirstPageMargins { get; set; }

    /// <summary>Whether the first page carries a size or margins of its own.</summary>
    public bool HasFirstPage => FirstPageSize is not null || FirstPageMargins is var (t, rg, bo, lf) && (t is not null || rg is not null || bo is not null || lf is not null);

    /// <summary>The guidance standard's measured guides, or null.</summary>
    public LetterGuideSet? LetterGuides { get; set; }

    /// <summary>The header the first page carries.</summary>
    public IReadOnlyList<Node>? HeaderFirst { get; set; }

    /// <summary>The header the odd-numbered body pages carry.</summary>
    public IReadOnlyList<Node>? HeaderOdd { get; set; }

    /// <summary>The header the even-numbered body pages carry.</summary>
    public IReadOnlyList<Node>? HeaderEven { get; set; }

    /// <summary>The footer the first page carries.</summary>
    public IReadOnlyList<Node>? FooterFirst { get; set; }

    /// <summary>The footer the odd-numbered body pages carry.</summary>
    public IReadOnlyList<Node>? FooterOdd { get; set; }

    /// <summary>The footer the even-numbered body pages carry.</summary>
    public IReadOnlyList<Node>? FooterEven { get; set; }

    /// <summary>The header the last page carries.</summary>
    public IReadOnlyList<Node>? HeaderLast { get; set; }

    /// <summary>The footer the last page carries.</summary>
    public IReadOnlyList<Node>? FooterLast { get; set; }

    /// <summary>Whether this master has a header or footer of its own for the last page.</summary>
    public bool HasLastPage => HeaderLast is not null || FooterLast is not null;

    /// <summary>The stamps laid under the body.</summary>
    public List<LayerItem> Background { get; } = [];

    /// <summary>The stamps laid over the body.</summary>
    public List<LayerItem> Foreground { get; } = [];

    /// <summary>The named regions on these masters.</summary>
    public List<MasterRegion> Regions { get; } = [];

    /// <summary>Whether the pages alternate reading sides.</summary>
    public bool Facing { get; set; }

    /// <summary>The printer's marks around this master's page.</summary>
    public PrintMarksSpec? Marks { get; set; }

    /// <summary>The baseline grid's step in points.</summary>
    public double BaselineGrid { get; set; }

    /// <summary>Whether the baseline grid's lines are drawn on the page.</summary>
    public bool ShowBaselineGrid { get; set; }

    /// <summary>The folded spreads this master's pages print inside.</summary>
    public FoldSpec? Fold { get; set; }

    /// <summary>What this master may be named in a diagnostic.</summary>
    public string Describe() => Name is { } name ? $"master '{name}'" : "the default master";

    /// <summary>The default reading margins (20 mm on every side).</summary>
    public static readonly Margins DefaultMargins = Margins.Uniform(Units.Mm(20));
}
