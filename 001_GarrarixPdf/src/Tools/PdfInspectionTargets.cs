using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// The diagnostic face of an element placed by layout. Inspection starts from the element's actual
/// fragments: ink is measured inside each fragment's viewport, and text and images are the
/// analyzer's own statistics clipped to that viewport.
/// </summary>
public sealed class PdfElementTarget
{
    private readonly PdfComposedAnalysis _analysis;

    internal PdfElementTarget(PdfComposedAnalysis analysis, ElementRef element, IReadOnlyList<LayoutFragment> fragments)
    {
        _analysis = analysis;
        Element = element;
        Fragments = fragments;
    }

    public ElementRef Element { get; }

    /// <summary>The actual placements of the element's fragments.</summary>
    public IReadOnlyList<LayoutFragment> Fragments { get; }

    /// <summary>
    /// Ink of exactly these fragments' viewports plus what the analyzer found inside them, each
    /// fragment measured separately with its own viewport and page.
    /// </summary>
    public PdfElementAnalysis Analyze(
        PdfInkOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Without explicit exclusions, the exclusions the composed text analysis was built with
        // apply.
        return Analyze(options, _analysis.Text.Options.TextExclusions, cancellationToken);
    }

    /// <summary>
    /// As <see cref="Analyze(PdfInkOptions?, CancellationToken)"/>, with the roles whose length is not printed
    /// content withheld from the per-fragment counts.
    /// </summary>
    public PdfElementAnalysis Analyze(
        PdfInkOptions? options,
        PdfTextExclusions textExclusions,
        CancellationToken cancellationToken = default)
    {
        // A null options argument measures with the default ink options.
        options ??= PdfInkOptions.Default;
        var excluded = PdfReportBuilder.ExcludedRoles(textExclusions);
        var result = new List<PdfFragmentAnalysis>();
        var document = _analysis.Document;
        var extractor = new PdfExtractor(document.File);
        // One decode budget covers every fragment of this call and is released when it returns.
        using var budget = DecodeBudget.Open(document.File.Limits.MaxDecodedBytesPerFile);
        var cache = new InkMeasureCache();
        foreach (var fragment in Fragments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A fragment on a page the document lacks yields no entry, so the result can hold
            // fewer entries than Fragments.
            if (fragment.PageIndex < 0 || fragment.PageIndex >= document.Pages.Count)
            {
                continue;
            }
            // These user-space bounds clip the ink, the images and the text alike, and are
            // reported as the fragment's bounds.
            var bounds = _analysis.ToUserSpace(fragment, fragment.Bounds);
            var page = document.Pages[fragment.PageIndex];
            var ink = SeparationRasterizer.Measure(page, fragment.PageIndex, options, bounds, cache, cancellationToken);
            // An image belongs to every fragment on its page whose bounds hold its centre, edges
            // included.
            var images = _analysis.Report.Images
                .Where(i => i.PageNumber == fragment.PageNumber && Contains(bounds, i.Bounds))
                .ToList();
            var statistics = new TextCounter();
            var languages = new Dictionary<string, TextCounter>(StringComparer.Ordinal);
            var excludedWords = 0;
            try
            {
                var rawLines = FragmentLines(extractor, fragment.PageIndex, page, bounds);
                var lines = new List<TextLineInfo>(rawLines.Count);
                foreach (var line in rawLines)
                {
                    // A line carrying any excluded role adds its words to ExcludedWords only,
                    // never to the characters, words, sentences or languages.
                    if ((line.Role & excluded) != 0)
                    {
                        excludedWords += TextCounter.CountWords(line.Text);
                    }
                    else
                    {
                        lines.Add(line);
                    }
                }
                PdfReportBuilder.AddText(lines, _analysis.Text.Language, [statistics], [], languages);
            }
            catch (Exception error) when (error is InvalidDataException or FormatException or NotSupportedException
                or InvalidOperationException)
            {
                // The ink is still measured; the text figures simply stay at zero.
            }
            // Languages without characters are dropped; the rest run by character count, largest
            // first, with ties in ordinal name order.
            result.Add(new PdfFragmentAnalysis(
                fragment.PageNumber,
                bounds,
                ink,
                images,
                statistics.Characters,
                statistics.Words)
            {
                Sentences = statistics.Sentences,
                ExcludedWords = excludedWords,
                Languages = [.. languages
                    .Where(l => l.Value.Characters > 0)
                    .Select(l => new PdfLanguageStatistics(l.Key, l.Value.Characters, l.Value.Words, l.Value.Sentences))
                    .OrderByDescending(l => l.Characters)
                    .ThenBy(l => l.Language, StringComparer.Ordinal)]
            });
        }
        return new PdfElementAnalysis(Element.Name, result);
    }

    /// <summary>
    /// Lines inside the bounds, with roles from the page structure, widened by the roles of the
    /// analysis's marked lines.
    /// </summary>
    private List<TextLineInfo> FragmentLines(PdfExtractor extractor, int pageIndex, PdfPage page, Graphics.PdfRectangle bounds)
    {
        var text = _analysis.Text;
        var lines = TextRoles.Lines(pageIndex, page.Dictionary, extractor.GetPage(pageIndex).LinesIn(bounds),
            text.Structure, text.DeclaredLanguage);
        foreach (var line in lines)
        {
            // A line takes the role of every marked line on the same page that holds its centre;
            // roles are combined bitwise, so one line can gain several. A line from x 72 to 540 is
            // tested at x 306.
            var cx = (line.Bounds.Left + line.Bounds.Right) / 2;
            var cy = (line.Bounds.Bottom + line.Bounds.Top) / 2;
            foreach (var marked in text.Lines)
            {
                if (marked.PageIndex == pageIndex
                    && cx >= marked.Bounds.Left
                    && cx <= marked.Bounds.Right
                    && cy >= marked.Bounds.Bottom
                    && cy <= marked.Bounds.Top)
                {
                    line.Role |= marked.Role;
                }
            }
        }
        return lines;
    }

    private static bool Contains(Graphics.PdfRectangle area, Graphics.PdfRectangle image)
    {
        var x = (image.Left + image.Right) / 2;
        var y = (image.Bottom + image.Top) / 2;
        return x >= area.Left && x <= area.Right && y >= area.Bottom && y <= area.Top;
    }
}

/// <summary>Ink and text statistics of an element's placed fragments.</summary>
public sealed record PdfElementAnalysis(
    string? Name,
    IReadOnlyList<PdfFragmentAnalysis> Fragments);

/// <summary>
/// The statistics of one placed fragment. Ink and characters, words, sentences, excluded words and
/// languages come from the same viewport-clipped pass.
/// </summary>
public sealed record PdfFragmentAnalysis(
    int PageNumber,
    Graphics.PdfRectangle Bounds,
    PdfPageInk Ink,
    IReadOnlyList<PdfImageReport> Images,
    int Characters,
    int Words)
{
    public int Sentences { get; init; }

    public int ExcludedWords { get; init; }

    public IReadOnlyList<PdfLanguageStatistics> Languages { get; init; } = [];
}
