using PdfColor = Garrarix.Pdf.Graphics.PdfColor;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The print-shop marks drawn around a <see cref="FixedPageSpec"/> bled page.</summary>
internal sealed record PrintMarksSpec(double Bleed, bool CropMarks, bool RegistrationMarks, bool ColorBars, string Slug)
{
    /// <summary>The length of one mark, in PostScript points.</summary>
    public static readonly double MarkLength = Units.Mm(5);

    /// <summary>The smallest offset a printer accepts between a mark and the bleed edge, in PostScript points.</summary>
    public static readonly double MinimumOffset = Units.Mm(3);

    /// <summary>Whether any mark is drawn on each sheet.</summary>
    public bool HasMarks => CropMarks || RegistrationMarks || ColorBars || Slug is not null;

    /// <summary>The gutter edge of the page.</summary>
    public GutterEdge Gutter { get; init; }

    /// <summary>The distance from the trim boundary to a mark: clear of the bleed, but no closer than <see cref="MinimumOffset"/>.</summary>
    public double Offset => Math.Max(Bleed, MinimumOffset);

    /// <summary>
    /// The empty margin, in points, a page needs on every side for its marks: the bleed, the offset, and the mark itself.
    /// </summary>
    public double Margin => !HasMarks
        ? Bleed
        : Offset + MarkLength + Units.Mm(4);
}

/// <summary>A card or folder folded from a single fixed page.</summary>
internal sealed record FoldSpec(FoldKind Kind, double Margin, bool Guides)
{
    /// <summary>How much narrower the tucked-in panel of a roll fold is than the outer panels, in PostScript points.</summary>
    public static readonly double FoldIn = Units.Mm(3);

    /// <summary>The width of each panel of the page, running left to right, in points.</summary>
    /// <remarks>The back of a sheet is laid out reversed.</remarks>
    public double[] Widths(double width, bool back)
    {
        double[] panels;

        // Any kind other than BiFold and ZFold gets the roll-fold widths from the default branch,
        // with the narrow panel first on the front.
        switch (Kind)
        {
            case FoldKind.BiFold:
                panels = [width / 2, width / 2];
                break;
            case FoldKind.ZFold:
                panels = [width / 3, width / 3, width / 3];
                break;
            default:
                // The inner panel is one FoldIn narrower than the two outer panels, so it tucks in when folded.
                var outer = (width + FoldIn) / 3;
                // The narrow panel takes whatever is left after the two outer panels, so the three
                // widths add up to width with no rounding gap. For example, a 792 pt sheet gives
                // outer panels of about 266.83 pt and a narrow panel of about 258.33 pt, since
                // FoldIn is about 8.5 pt.
                panels = [width - 2 * outer, outer, outer];
                break;
        }

        // Each call builds a new array, so reversing it in place changes only this result. On the
        // back, index 1 is still the leftmost panel, and for a roll fold that is now an outer
        // panel rather than the narrow one.
        if (back)
        {
            Array.Reverse(panels);
        }

        return panels;
    }

    /// <summary>The interior fold coordinates of a page of the given width, running left to right, in points.</summary>
    public double[] Folds(double width, bool back)
    {
        var panels = Widths(width, back);
        // A sheet of n panels has n - 1 interior folds, and the right edge of the last panel is
        // not a fold. A BiFold gives one fold and the three-panel kinds give two.
        var folds = new double[panels.Length - 1];
        var sum = 0d;
        // Each fold sits at the running total of the panel widths to its left. For example, a 612
        // pt ZFold gives folds at 204 and 408 pt. The 792 pt roll fold gives about 258.33 and
        // 525.17 pt on the front, and about 266.83 and 533.67 pt on the back.
        for (var i = 0; i < folds.Length; i++)
        {
            sum += panels[i];
            folds[i] = sum;
        }

        return folds;
    }

    /// <summary>
    /// The <c>&lt;x, width&gt;</c> of panel <paramref name="index"/> (one based, left to right), inset by <see cref="Margin"/> on
    /// each side. Throws a <see cref="LayoutOverflowException"/> if the panel is narrower than its two margins.
    /// </summary>
    public (double X, double Width) Panel(int index, double width, bool back, string path)
    {
        var panels = Widths(width, back);
        // The range check comes before any indexing, so an out-of-range panel gives a layout error
        // that names the valid range instead of an index exception.
        if (index < 1 || index > panels.Length)
        {
            throw new LayoutOverflowException(
                $"A {Kind} sheet has {panels.Length} panels, numbered 1 to {panels.Length} from the left; there is no panel {index}.", path);
        }

        // The panel's left edge is the sum of the widths of the panels before it, taken in the
        // same front or back order as the index.
        var x = 0d;
        for (var i = 0; i < index - 1; i++)
        {
            x += panels[i];
        }

        // The margin is taken off both sides of the panel. For example, panel 2 of a 612 pt BiFold
        // with an 18 pt margin has 306 - 36 = 270 pt of room.
        var panelWidth = panels[index - 1] - (2 * Margin);
        // Floating-point residue close to zero counts as no room, not just zero or a negative
        // width.
        if (panelWidth <= 1e-6)
        {
            throw new LayoutOverflowException(
                $"Panel {index} of this {Kind} sheet is {panels[index - 1]:0.##} pt wide, so a fold margin of {Margin:0.##} pt on each side leaves no room for content. Pass a smaller margin: to Fold(...).",
                path);
        }

        // The returned x is moved right by one margin. In the BiFold example above this gives
        // (324, 270).
        return (x + Margin, panelWidth);
    }
}

/// <summary>
/// One rectangular area of a page whose content flows through a story: its blocks, in order, share one layout cursor.
/// </summary>
internal sealed record FrameSpec(
    string Story,
    Length X,
    Length Y,
    Length Width,
    Length? Height,
    int Columns,
    Length Gap)
{
    /// <summary>The fold panel the frame lies on, or <see langword="null"/> for none.</summary>
    public int? Panel { get; init; }
}

/// <summary>What one <c>&lt;fo:flow flow-name="xsl-region-*"&gt;</c> subtree becomes when its pages are built.</summary>
internal sealed class StorySpec(string name, IReadOnlyList<Node> content, string? continuedOn, string? continuedFrom, Overflow overflow)
{
    /// <summary>The name of the region the content is flowed into.</summary>
    public string Name { get; } = name;

    /// <summary>The block-level content of the flow, in document order.</summary>
    public IReadOnlyList<Node> Content { get; } = content;

    /// <summary>The story to continue on after this one fills, or <see langword="null"/> to stop at the last region.</summary>
    public string? ContinuedOn { get; } = continuedOn;

    /// <summary>The story that continues into this one, or <see langword="null"/> to begin a new column.</summary>
    public string? ContinuedFrom { get; } = continuedFrom;

    /// <summary>What to do with content that still does not fit once continuation is exhausted.</summary>
    public Overflow Overflow { get; } = overflow;

    /// <summary>Whether the blocks fill the region's height with any slack between them, so that the last block meets it exactly.</summary>
    public bool VerticalJustify { get; init; }
}

/// <summary>A part of an authored document that is laid out as one unit, page or pair of pages.</summary>
internal abstract class PartSpec
{
    /// <summary>The displayed numbering that applies to this part, or <see langword="null"/> if the enclosing value applies.</summary>
    public PageNumberingSpec? Numbering { get; set; }
}

/// <summary>A reflowable section of an authored document, numbered and mastered independently of the others.</summary>
internal sealed class SectionSpec(string master, IReadOnlyList<Node> content, IReadOnlyList<LayerItem>? background = null, PageMasters? rules = null) : PartSpec
{
    /// <summary>The discrete choices of master that apply to a section and the content it holds, or <see langword="null"/> to inherit.</summary>
    public PageMasters? Rules { get; } = rules;

    /// <summary>The items drawn behind the content on its pages, or empty.</summary>
    public IReadOnlyList<LayerItem> Background { get; } = background ?? Array.Empty<LayerItem>();

    /// <summary>The name of the page master the section's reflowed content is laid out against.</summary>
    public string Master { get; } = master;

    /// <summary>The content of the section, in document order.</summary>
    public IReadOnlyList<Node> Content { get; } = content;
}

/// <summary>The displayed number rendering, the number it starts at, and any prefix, for a run of pages.</summary>
internal sealed record PageNumberingSpec(NumberStyle Style, int Start, string? Prefix);

/// <summary>An authored fixed page: its size, layers, frames and the content flowed into them.</summary>
internal sealed class FixedPageSpec : PartSpec
{
    public FixedPageSpec(IReadOnlyList<LayerItem> layers, string master, PageSize? size, Margins? margins,
        PdfColor? background, IReadOnlyList<Node> content, Overflow overflow)
    {
        Layers = layers;
        Master = master;
        Size = size;
        Margins = margins;
        Background = background;
        Content = content;
        Overflow = overflow;
        Frames = [];
    }

    /// <summary>The items drawn behind the art on the page, in order from the bottom.</summary>
    public IReadOnlyList<LayerItem> Layers { get; }

    /// <summary>The name of the page master the page is laid out against.</summary>
    public string Master { get; }

    /// <summary>The size of the page, or <see langword="null"/> for the default.</summary>
    public PageSize? Size { get; }

    /// <summary>The margins the page is inset by, or <see langword="null"/> for none.</summary>
    public Margins? Margins { get; }

    /// <summary>The background colour of the page, or <see langword="null"/> for unpainted.</summary>
    public PdfColor? Background { get; }

    /// <summary>The frames into which the content is reflowed, in the order they are defined.</summary>
    public IReadOnlyList<FrameSpec> Frames { get; init; }

    /// <summary>The content of the main flow, in document order.</summary>
    public IReadOnlyList<Node> Content { get; }

    /// <summary>What to do with content that still does not fit once continuation is exhausted.</summary>
    public Overflow Overflow { get; }

    /// <summary>The print-shop marks drawn around the bleed edge of each page, or <see langword="null"/> for none.</summary>
    public PrintMarksSpec? Marks { get; init; }

    /// <summary>The fold the page is printed and refolded along, or <see langword="null"/> if it is not a folder.</summary>
    public FoldSpec? Fold { get; init; }

    /// <summary>The per-panel pieces of a folder, each flowed on its own so a printer places its artwork on the panel it belongs to.</summary>
    public IReadOnlyList<PanelSpec>? Panels { get; init; }
}

/// <summary>One panel of a folded page: its 1-based ordinal, left to right, and the content flowed into it.</summary>
internal sealed record PanelSpec(int Index, IReadOnlyList<Node> Content);

/// <summary>An authored spread, a left-hand page and its right-hand continuation, laid out against a shared gutter.</summary>
internal sealed class SpreadSpec(FixedPageSpec page, double gutter) : PartSpec
{
    /// <summary>The authored page whose size, layout channels and frames are laid out against the spread, whether left or right.</summary>
    public FixedPageSpec Page { get; } = page;

    /// <summary>The width of the gutter between the two pages, in points.</summary>
    public double Gutter { get; } = gutter;
}

/// <summary>
/// An imported document, every page of it stamped as the background of one page the pipeline builds for it.
/// </summary>
internal sealed class ImportSpec(ImportSource source, Range? pages, Garrarix.Pdf.Document.PdfImportOptions? options = null, ImportTagging tagging = ImportTagging.Structure) : PartSpec
{
    /// <summary>Where the pages come from.</summary>
    public ImportSource Source { get; } = source;

    /// <summary>The 0-based pages to import, or <see langword="null"/> for every page.</summary>
    public Range? Pages { get; } = pages;

    /// <summary>The import options, or <see langword="null"/> for the importer's defaults.</summary>
    public Garrarix.Pdf.Document.PdfImportOptions? Options { get; } = options;

    /// <summary>How the imported document's tag structure is carried over.</summary>
    public ImportTagging Tagging { get; } = tagging;
}
