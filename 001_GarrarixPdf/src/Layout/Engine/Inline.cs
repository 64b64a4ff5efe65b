using System.Text;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The horizontal stretch of a line that an element owns.</summary>
internal readonly record struct LineArea(ElementRef Target, double Left, double Right);

/// <summary>Marks which line areas own the text being painted, so each stretch of a run
/// is attributed to the elements whose areas it falls in.</summary>
internal sealed class AreaOwners(TextLine line, RenderContext context)
{
    private const int MaxAreas = 64;
    private readonly Dictionary<ulong, IReadOnlyList<ElementRef?>> _chains = new();
    /// <summary>
    /// This starts at 0, so a mask of 0 reaches the canvas only after some other mask has been
    /// marked.
    /// </summary>
    private ulong _marked;

    public void ShowStandard(PdfCanvas canvas, TextRun run)
    {
        string text = run.Text;
        if (text.Length == 0)
            return;

        var metrics = PdfStandardFontMetrics.For(run.Font!);
        double x = run.X;
        int start = 0;
        ulong current = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // The low half of a surrogate pair is skipped, so the pair is drawn and measured as
            // one '?'.
            if (char.IsLowSurrogate(c) && i > 0 && char.IsHighSurrogate(text[i - 1]))
                continue;

            char drawn = char.IsSurrogate(c) || !run.Font!.CanEncode(c) ? '?' : c;
            // Standard widths are in thousandths of the size, so a width of 500 at 12 pt advances
            // 6 pt. Letter spacing is added to every character, and word spacing only to a space.
            double advance = metrics.GetWidth(drawn) * run.Size / 1000.0
                + run.LetterSpacing + (c == ' ' ? run.WordSpacing : 0);
            // A character belongs to the areas that contain its midpoint.
            ulong mask = Mask(x + advance / 2);
            x += advance;
            // The first character only sets the owners, so no empty piece is painted before it.
            if (i == 0)
            {
                current = mask;
                continue;
            }
            if (mask == current)
                continue;
            Mark(current);
            canvas.ShowText(text.AsSpan(start, i - start));
            start = i;
            current = mask;
        }
        Mark(current);
        canvas.ShowText(text.AsSpan(start));
    }

    public void ShowShaped(PdfCanvas canvas, TextRun run, ShapedText shaped)
    {
        // The paint is split where the owning areas change at a cluster that lies past all
        // before it in the line's direction, so every part marks the glyphs it draws.
        var glyphs = shaped.Glyphs.ToArray();
        // Empty or vertical shaping is painted whole, under the owners at the run's midpoint.
        if (glyphs.Length == 0 || shaped.IsVertical)
        {
            MarkRun(run);
            canvas.ShowShapedText(shaped);
            return;
        }

        bool backwards = run.RightToLeft;
        double unitsToSize = run.Size / shaped.Font.UnitsPerEm;
        double x = run.X;
        var pieces = new List<(int Start, ulong Mark)>();
        int extreme = int.MinValue, first = int.MaxValue;
        for (int i = 0; i < glyphs.Length; i++)
        {
            ShapedGlyph glyph = glyphs[i];
            double advance = glyph.XAdvance * unitsToSize + run.LetterSpacing;
            if (i == 0 || glyph.Cluster != glyphs[i - 1].Cluster)
            {
                ulong mark = Mask(x + advance / 2);
                if (pieces.Count == 0)
                    pieces.Add((0, mark));
                else if (mark != pieces[^1].Mark
                    && (backwards ? glyph.Cluster < first : glyph.Cluster > extreme))
                    pieces.Add((i, mark));
            }
            // These are updated after the test, so a cluster is compared only with those before
            // it.
            extreme = Math.Max(extreme, glyph.Cluster);
            first = Math.Min(first, glyph.Cluster);
            x += advance;
        }

        string logical = shaped.Text;
        if (pieces.Count == 1 || !Ordered(glyphs, pieces, backwards, logical.Length,
            out (int Start, int End)[] ranges))
        {
            // When the pieces cannot be ordered, the whole run is painted under the owners at its
            // midpoint.
            Mark(pieces.Count == 1 ? pieces[0].Mark : Mask(run.X + run.Advance / 2));
            canvas.ShowShapedText(shaped);
            return;
        }
        for (int i = 0; i < pieces.Count; i++)
        {
            int end = i + 1 < pieces.Count ? pieces[i + 1].Start : glyphs.Length;
            (int start, int relativeEnd) = ranges[i];
            var part = new ShapedGlyph[end - pieces[i].Start];
            for (int g = 0; g < part.Length; g++)
            {
                ShapedGlyph glyph = glyphs[pieces[i].Start + g];
                // Clusters are rebased so that they index into the piece's own substring,
                // logical[start..relativeEnd].
                part[g] = glyph with { Cluster = glyph.Cluster - start };
            }
            Mark(pieces[i].Mark);
            canvas.ShowShapedText(new ShapedText(shaped.Font,
                logical[start..relativeEnd], part));
        }
    }

    public void ShowColor(PdfCanvas canvas, TextRun run, EmbeddedFace face, string text, double left)
    {
        if (text.Length == 0)
            return;

        // The pieces are scored at their shaped advance, letter spacing included.
        IEnumerable<string> pieces = run.RightToLeft
            ? face.VisualClusters(text, run.Features, run.Language)
            : LogicalClusters(face, run, text);
        // Font units become size units: at 1000 units per em and 12 pt, this is 0.012.
        double scale = run.Size / face.Font.UnitsPerEm;
        double left_ = left;
        var piece = new StringBuilder();
        ulong mask = 0;
        foreach (string cluster in pieces)
        {
            double width = 0;
            foreach (ShapedGlyph glyph in face.Shape(cluster, run.RightToLeft,
                run.Features, run.Language).Glyphs)
                width += face.Font.GetAdvanceWidth(glyph.GlyphId) * scale + run.LetterSpacing;

            ulong next = Mask(left_ + width / 2);
            left_ += width;
            // Every right-to-left cluster is drawn on its own; a forward one starts a new
            // piece only when it lands in different areas from the piece before it.
            if (run.RightToLeft || (piece.Length > 0 && next != mask))
                Flush(canvas, piece, mask);
            piece.Append(cluster);
            mask = next;
        }
        Flush(canvas, piece, mask);
    }

    private static IEnumerable<string> LogicalClusters(EmbeddedFace face, TextRun run, string text)
    {
        var boundaries = new SortedSet<int>();
        foreach (ShapedGlyph glyph in face.Shape(text, false, run.Features, run.Language).Glyphs)
        {
            // Cluster 0 and clusters at or past the end would yield empty or out-of-range pieces.
            // The sorted set also drops duplicates and orders the boundaries. With no inner
            // boundary, the whole text is yielded once.
            if (glyph.Cluster > 0 && glyph.Cluster < text.Length)
                boundaries.Add(glyph.Cluster);
        }
        int previous = 0;
        foreach (int start in boundaries)
        {
            yield return text[previous..start];
            previous = start;
        }
        yield return text[previous..];
    }

    private void Flush(PdfCanvas canvas, StringBuilder piece, ulong mask)
    {
        // An empty piece, such as before the first right-to-left cluster, marks and paints
        // nothing.
        if (piece.Length == 0)
            return;
        Mark(mask);
        canvas.ShowText(piece.ToString());
        piece.Clear();
    }

    public void MarkRun(TextRun run) => Mark(Mask(run.X + run.Advance / 2));
    public void Reset() => Mark(0);

    /// <summary>Every piece's clusters lie past those of the piece before it in the direction
    /// of the line. A negative cluster declines the split.</summary>
    private static bool Ordered(ShapedGlyph[] glyphs, List<(int Start, ulong Mark)> pieces,
        bool backwards, int length, out (int Start, int End)[] ranges)
    {
        ranges = new (int, int)[pieces.Count];
        var logical = new int[pieces.Count];
        int previousHigh = int.MaxValue, previousLow = int.MinValue;
        for (int i = 0; i < pieces.Count; i++)
        {
            int end = i + 1 < pieces.Count ? pieces[i + 1].Start : glyphs.Length;
            int low = int.MaxValue, high = int.MinValue;
            for (int g = pieces[i].Start; g < end; g++)
            {
                low = Math.Min(low, glyphs[g].Cluster);
                high = Math.Max(high, glyphs[g].Cluster);
            }
            // A piece fails on a negative cluster, or when its cluster range overlaps or falls
            // behind the piece before it. Forward, its lowest cluster must exceed the previous
            // highest. Backwards, its highest must stay below the previous lowest.
            if (low < 0 || (backwards ? high >= previousHigh : low <= previousLow))
                return false;
            logical[i] = low;
            // Despite the names, previousHigh keeps this piece's lowest cluster and previousLow
            // its highest, which is what the two tests above compare against.
            previousHigh = low;
            previousLow = high;
        }
        for (int i = 0; i < pieces.Count; i++)
        {
            // Logically each piece ends where the next begins, which backwards reads the
            // other way about.
            int start = backwards ? (i == pieces.Count - 1 ? 0 : logical[i]) : (i == 0 ? 0 : logical[i]);
            int end = backwards ? (i == 0 ? length : logical[i - 1]) : (i + 1 < pieces.Count ? logical[i + 1] : length);
            ranges[i] = (start, end);
        }
        return true;
    }

    private void Mark(ulong mask)
    {
        // A repeated mark is dropped, so the canvas sees only changes of owner.
        if (mask == _marked)
            return;
        _marked = mask;
        // A mask of 0, meaning text outside every area, is owned by the context's elements alone.
        context.Canvas.MarkOwner(mask == 0 ? context.Elements : Chain(mask));
    }

    private ulong Mask(double at)
    {
        IReadOnlyList<LineArea> areas = line.Areas;
        ulong mask = 0;
        // Only the first 64 areas fit in the ulong mask, and later ones are never marked. The 1e-6
        // tolerance lets a midpoint that lies on an area edge count for that area.
        for (int i = 0; i < Math.Min(areas.Count, MaxAreas); i++)
        {
            if (at >= areas[i].Left - 1e-6 && at <= areas[i].Right + 1e-6)
                mask |= 1UL << i;
        }
        return mask;
    }

    private IReadOnlyList<ElementRef?> Chain(ulong mask)
    {
        // Chains are cached by mask alone, which holds only while line.Areas stays the same for
        // this instance.
        if (_chains.TryGetValue(mask, out var existing))
            return existing;

        // The narrowest owning area comes first.
        IReadOnlyList<LineArea> areas = line.Areas;
        var owning = new List<int>();
        int areaCount = Math.Min(areas.Count, MaxAreas);
        for (int i = 0; i < areaCount; i++)
        {
            if ((mask & (1UL << i)) != 0)
                owning.Add(i);
        }
        owning.Sort((a, b) =>
        {
            // Areas of equal width keep their area order.
            int byShape = (areas[a].Right - areas[a].Left).CompareTo(areas[b].Right - areas[b].Left);
            return byShape != 0 ? byShape : a.CompareTo(b);
        });

        var elements = new List<ElementRef?>(owning.Count + (context.Elements?.Count ?? 0));
        foreach (int i in owning)
        {
            // An element that owns several areas appears once, at its narrowest one.
            if (!elements.Contains(areas[i].Target))
                elements.Add(areas[i].Target);
        }
        // The context's own elements come last.
        foreach (ElementRef? element in context.Elements ?? [])
        {
            if (!elements.Contains(element))
                elements.Add(element);
        }
        _chains[mask] = elements;
        return elements;
    }
}

/// <summary>A link span's target, carried from inline content to the laid line
/// until the paint pass knows painted bounds and can emit the annotation.</summary>
internal sealed record LinkSpec(
    string? Uri,
    ElementRef? Target,
    string? Description)
{
    public static LinkSpec ToUri(string uri, string? description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uri);
        // The URI is stored trimmed, and a description of only whitespace becomes null.
        return new LinkSpec(uri.Trim(), null, Clean(description));
    }

    public static LinkSpec ToElement(ElementRef target, string? description)
    {
        ArgumentNullException.ThrowIfNull(target);
        return new LinkSpec(null, target, Clean(description));
    }

    public static LinkSpec ToAttachment(string name, string? description)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The attachment name is kept as given, untrimmed.
        return new LinkSpec(null, null, Clean(description)) { Attachment = name };
    }

    /// <summary>The document attachment the link opens, under its list name.</summary>
    public string? Attachment { get; init; }

    public static LinkSpec ToUri(string uri, RichText description)
        => WithRich(ToUri(uri, description.ToString()), description);

    public static LinkSpec ToElement(ElementRef target, RichText description)
        => WithRich(ToElement(target, description.ToString()), description);

    /// <summary>The styled runs the link's text carries, kept where one of them holds a field.</summary>
    public IReadOnlyList<TextSpan>? RichDescription { get; init; }

    private static string? Clean(string? description)
        => string.IsNullOrWhiteSpace(description) ? null : description.Trim();

    private static LinkSpec WithRich(LinkSpec link, RichText description)
    {
        IReadOnlyList<TextSpan> spans = description.Spans;
        // Without a span that holds a field, the link is returned unchanged.
        return !spans.Any(s => s.Field != null)
            ? link
            : link with { RichDescription = [.. spans] };
    }
}

/// <summary>An annotation target with its painted area in root-canvas coordinates.</summary>
internal sealed record AreaLink(Rect Area, LinkSpec Link);

/// <summary>Where a line draws content an element was written as: a run, with the element and
/// content reference it came from.</summary>
internal sealed record InlineTag(TextSpan Span, int Index, LinkSpec? Link, string? Lang)
{
    /// <summary>The structure type the pass gives this content.</summary>
    public string Role => Link?.Attachment != null ? "Annot"
        : Link != null ? "Link"
        : Figure != null ? "Figure"
        : Callout != null || IsLabel ? "Lbl"
        : "Span";

    /// <summary>Alternate text of a figure the span stands for, where it is one.</summary>
    public string? Figure { get; init; }

    /// <summary>The span is part of the block's background rather than its content.</summary>
    public bool Decoration { get; init; }

    /// <summary>The text is a callout call-out of <see cref="Callout"/> rather than content.</summary>
    public FieldSpec? Callout { get; init; }

    /// <summary>The text labels its element, which carries the <c>/Lbl</c>.</summary>
    public bool IsLabel { get; init; }

    /// <summary>Runs of one link share a key, so a link split into several runs
    /// is tagged as one.</summary>
    public object Key => Link != null
        ? new LinkIdentity(Link)
        : (object)(Span, Index);

    /// <summary>The text the content stands for where it differs from the span's.</summary>
    public string? Shown { get; init; }

    /// <summary>
    /// The link's description comes first. An empty Shown falls back to the span's text.
    /// </summary>
    public string Description => Link?.Description ?? (string.IsNullOrEmpty(Shown) ? Span.Text : Shown);

    /// <summary>
    /// Only the span's identity, the index, the link and the language are compared; Figure, Shown
    /// and the other init properties are not.
    /// </summary>
    public bool Equals(InlineTag? other)
        => other is not null
            && ReferenceEquals(Span, other.Span)
            && Index == other.Index
            && Equals(Link, other.Link)
            && string.Equals(Lang, other.Lang, StringComparison.Ordinal);

    /// <summary>
    /// This hashes the span's identity and the index, matching the reference comparison in Equals.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Span), Index);
}
