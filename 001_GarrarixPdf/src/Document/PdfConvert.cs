using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Document;

/// <summary>Options controlling how plain text becomes PDF pages.</summary>
public sealed record PdfTextToPdfOptions
{
    /// <summary>The page size.</summary>
    public PdfPageSize PageSize { get; init; } = PdfPageSize.A4;

    /// <summary>The margin, in points, around the text.</summary>
    public double Margin { get; init; } = 42.5;

    /// <summary>The standard font, used when <see cref="EmbeddedFont"/> is <see langword="null"/>.</summary>
    public PdfStandardFont Font { get; init; } = PdfStandardFont.Courier;

    /// <summary>A loaded font; text the font has no glyph for is replaced.</summary>
    public OpenTypeFont? EmbeddedFont { get; init; }

    /// <summary>The font size, in points.</summary>
    public double FontSize { get; init; } = 9;

    /// <summary>The line spacing as a multiple of <see cref="FontSize"/>.</summary>
    public double LineSpacing { get; init; } = 1.2;

    /// <summary>The number of spaces a tab expands to.</summary>
    public int TabSize { get; init; } = 4;

    /// <summary>Whether lines wrap at the margin instead of being cut.</summary>
    public bool Wrap { get; init; } = true;

    /// <summary>Whether to number the lines.</summary>
    public bool LineNumbers { get; init; }

    /// <summary>Whether the document is tagged.</summary>
    public bool Tagged { get; init; }

    /// <summary>The document language tag.</summary>
    public string? Language { get; init; }
}

/// <summary>
/// Creates PDFs from things that are not PDFs.
/// </summary>
public static class PdfConvert
{
    #region Images

    /// <summary>Creates a PDF with one page per image.</summary>
    public static PdfDocument FromImages(IEnumerable<ReadOnlyMemory<byte>> images, PdfImageToPdfOptions? options = null)
        => FromImages(images, options, CancellationToken.None);

    private static PdfDocument FromImages(IEnumerable<ReadOnlyMemory<byte>> images,
        PdfImageToPdfOptions? options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(images);
        options ??= new PdfImageToPdfOptions();
        ArgumentOutOfRangeException.ThrowIfNegative(options.Margin);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.RecognisedAlternateTextLimit, 1, nameof(options));

        var document = PdfDocument.Create();

        // Every image page shares one hidden font, so a searchable file carries it once.
        var textLayerFont = options.Ocr is null ? null : new PdfGlyphlessFont();
        try
        {
            // An explicit language wins. Otherwise the first OCR language is used.
            string? language = string.IsNullOrWhiteSpace(options.Language)
                ? OcrLanguageTags.FirstTag(options.OcrOptions?.Languages)
                : options.Language;
            var tags = options.Tagged ? new ConvertTags(document, language) : null;

            foreach (var bytes in images)
            {
                foreach (var frame in PdfImages.Decode(bytes, options.AllFrames, options.Image))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    AddImagePage(document, frame, options, textLayerFont, tags, cancellationToken);
                }
            }
            // Finished only after every page, since elements are added page by page.
            tags?.Finish();
        }
        catch
        {
            // Any failure, cancellation included, disposes the partly built document, so the
            // caller never gets one.
            document.Dispose();
            throw;
        }
        return document;
    }

    /// <summary>Creates a PDF with one page per image file.</summary>
    public static async Task<PdfDocument> FromImageFilesAsync(IEnumerable<string> paths,
        PdfImageToPdfOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Read them all before decoding any, so one missing file fails before any work is done.
        var images = new List<ReadOnlyMemory<byte>>();
        foreach (var path in paths)
            images.Add(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
        return FromImages(images, options, cancellationToken);
    }

    private static void AddImagePage(PdfDocument document, ImageFrame frame, PdfImageToPdfOptions options,
        PdfGlyphlessFont? textLayerFont, ConvertTags? tags, CancellationToken cancellationToken)
    {
        var image = PdfImages.ToXObject(frame, options.Image);
        // Sizes are of the image as shown, after its orientation, which is what the page must fit.
        var (width, height) = frame.GetUprightSizeInPoints();

        PdfPageSize pageSize;
        double x;
        double y;
        if (options.PageSize is { } requested)
        {
            pageSize = requested;
            if (options.AutoRotate && width > height)
                pageSize = pageSize.Landscape();

            double availableWidth = pageSize.Width - 2 * options.Margin;
            double availableHeight = pageSize.Height - 2 * options.Margin;
            // Written as negated comparisons so that NaN is rejected too.
            if (!(availableWidth > 0) || !(availableHeight > 0))
                throw new ArgumentException("The margins leave no room for the image.", nameof(options));

            // Scales up or down to fit while keeping the aspect ratio, then centres. Example:
            // 1000×500 into 500×700 scales by 0.5 to 500×250, offset 225 vertically.
            var scale = Math.Min(availableWidth / width, availableHeight / height);
            (width, height) = (width * scale, height * scale);
            x = options.Margin + (availableWidth - width) / 2;
            y = options.Margin + (availableHeight - height) / 2;
        }
        else
        {
            // Without a page size the image keeps its own size and the page grows around it.
            pageSize = new PdfPageSize(width + 2 * options.Margin, height + 2 * options.Margin);
            (x, y) = (options.Margin, options.Margin);
        }

        var ocr = options.OcrOptions ?? PdfOcrOptions.Default;
        var words = options.Ocr is { } engine
            ? UsableWords(engine.Recognize(frame, ocr, cancellationToken), ocr)
            : [];
        var page = document.Pages.Add(pageSize);
        page.Overlay(canvas =>
        {
            bool recognized = false;
            if (tags is not null)
            {
                string? pageText = words.Count == 0 ? null : string.Join(' ', words.Select(w => w.Text));
                // Only when the alternate text came from recognition is the text layer marked as
                // an artifact, so it is not read twice.
                recognized = options.AlternateText is null && pageText is not null;
                var alternateText = options.AlternateText ?? (pageText is null
                    ? null
                    : Shorten(pageText, options.RecognisedAlternateTextLimit))
                    ?? FallbackAlternateText(options, document.Pages.Count);
                canvas.BeginMarkedContent("Figure", tags.Mark(page, tags.AddElement("Figure", alternateText)));
            }
            PdfImages.DrawImage(canvas, image, frame.Orientation, x, y, width, height);
            if (tags is not null)
                canvas.EndMarkedContent();

            // The text of the page, placed over the image it was read from. An artifact when the
            // element already carries it as its alternate text: as real text too it would be read twice.
            if (words.Count > 0 && textLayerFont is not null)
            {
                if (tags is not null)
                {
                    if (recognized)
                        canvas.BeginMarkedContent("Artifact");
                    else
                        canvas.BeginMarkedContent("P", tags.Mark(page, tags.AddElement("P", null)));
                }
                if (frame.Orientation == ImageOrientation.Normal)
                {
                    DrawTextLayer(canvas, textLayerFont, frame, words, (x, y, width, height));
                }
                else
                {
                    // An orientation swaps the axes, so the glyphs are drawn as the frame is stored
                    // and then carried to where they appear.
                    canvas.SaveState().Transform(StoredToPage(frame, (x, y, width, height)));
                    // Drawn at one unit per stored pixel, since the transform set above does all
                    // the scaling and turning.
                    DrawTextLayer(canvas, textLayerFont, frame, words, (0, 0, frame.Width, frame.Height));
                    canvas.RestoreState();
                }
                if (tags is not null)
                    canvas.EndMarkedContent();
            }
        });
    }

    private static string FallbackAlternateText(PdfImageToPdfOptions options, int pageNumber)
    {
        var perPage = options.FallbackAlternateText?.Invoke(pageNumber);
        // A blank result from the callback falls back to the default text.
        return string.IsNullOrWhiteSpace(perPage)
            ? string.Create(CultureInfo.InvariantCulture, $"Scanned page {pageNumber}")
            : perPage;
    }

    /// <summary>The first <paramref name="limit"/> characters of <paramref name="text"/>, on a word boundary.</summary>
    internal static string Shorten(string text, int limit)
    {
        if (text.Length <= limit)
            return text;
        // "…" counts as the character it stands for.
        int last = limit - 1;

        // The last space in what is kept; one before the middle would discard too much of it.
        int space = text.LastIndexOf(' ', last, last + 1);
        // Example: "alpha beta gamma" with limit 10 keeps "alpha" (the space at 5 is at least 10 /
        // 2) and gives "alpha…". The result is never longer than the limit.
        if (space >= limit / 2)
            last = space;
        else if (last > 0 && char.IsHighSurrogate(text[last - 1]))
            last--; // A surrogate pair is kept whole or dropped whole.
        return string.Concat(text.AsSpan(0, last).TrimEnd(), "…".AsSpan());
    }

    /// <summary>The words the page text is built from: recognised, and not noise.</summary>
    private static List<(string Text, PdfOcrWord Word)> UsableWords(PdfOcrResult result, PdfOcrOptions options)
    {
        var words = new List<(string, PdfOcrWord)>();
        foreach (var word in result.Words ?? [])
        {
            string? text = word?.Text?.Trim();
            // Words are trimmed before testing, so a word of only whitespace is dropped.
            if (word is null || string.IsNullOrEmpty(text) || word.Confidence < options.MinimumConfidence)
                continue;
            // Something that cannot be measured cannot be placed.
            if (word.Width <= 0 || word.Height <= 0 || !double.IsFinite(word.Width) || !double.IsFinite(word.Height)
                || !double.IsFinite(word.Left) || !double.IsFinite(word.Top))
                continue;
            words.Add((text, word));
        }
        return words;
    }

    /// <summary>The matrix that carries a frame's pixel grid onto the spot it appears at on the page, orientation included.</summary>
    internal static PdfMatrix StoredToPage(ImageFrame frame, (double X, double Y, double Width, double Height) placed)
        => new PdfMatrix(1.0 / frame.Width, 0, 0, 1.0 / frame.Height, 0, 0) // Unit square.
            * frame.Orientation.ToUnitMatrix() // Into the orientation's view.
            * new PdfMatrix(placed.Width, 0, 0, placed.Height, placed.X, placed.Y); // Onto the page.

    private static void DrawTextLayer(PdfCanvas canvas, PdfGlyphlessFont font, ImageFrame frame,
        List<(string Text, PdfOcrWord Word)> words, (double X, double Y, double Width, double Height) placed)
    {
        // No `Artifact` marking: the element the whole page sits under is what the marking is inside of.
        double scaleX = placed.Width / frame.Width;
        double scaleY = placed.Height / frame.Height;

        bool open = false;
        foreach (var (text, word) in words)
        {
            // Each code advances 500 of the thousand units of an em.
            double height = word.Height * scaleY;
            double width = PdfGlyphlessFont.CodeCount(text) * height * 500 / 1000;
            double left = placed.X + word.Left * scaleX;

            // The baseline sits a fifth of the size above the bottom of the word's box.
            double baseline = placed.Y + placed.Height - (word.Top + word.Height) * scaleY
                + height * 200 / 1000;

            // The text render mode and the scaling are part of the graphics state, so both are
            // restored with `q`/`Q` instead of being put back. The state is saved in the first
            // place it is needed.
            if (!open)
            {
                canvas.SaveState()
                    .BeginText()
                    .SetTextRenderingMode(PdfTextRenderingMode.Invisible);
                open = true;
            }

            canvas.SetFont(font, height)
                // Stretching to the box makes the invisible selection cover what was read.
                .SetHorizontalScaling(word.Width * scaleX / width * 100)
                .SetTextMatrix(1, 0, 0, 1, left, baseline)
                .ShowText(text);
        }
        if (open)
            canvas.EndText().RestoreState();
    }

    #endregion Images

    #region Text

    /// <summary>Creates a PDF with the text laid out over as many pages as it needs.</summary>
    public static PdfDocument FromText(string text, PdfTextToPdfOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        options ??= new PdfTextToPdfOptions();

        var font = TextFont.For(options);
        double size = options.FontSize;
        double linePitch = size * options.LineSpacing;
        double availableWidth = options.PageSize.Width - 2 * options.Margin;
        double availableHeight = options.PageSize.Height - 2 * options.Margin;
        // Checked before Lines runs, because a tab size of 0 would make its modulo divide by zero.
        if (!(size > 0) || !(linePitch > 0) || options.TabSize < 1
            || availableWidth < size || availableHeight < linePitch)
        {
            throw new ArgumentException("The page size, margins, font size, line spacing and tab size "
                + "leave no room for text.", nameof(options));
        }

        var lines = Lines(text, font, options);
        // The column is as wide as the largest line number, at least three digits, plus two
        // spaces. For 1234 lines that is the width of "0000  ".
        double numberWidth = options.LineNumbers
            ? font.Measure(new string('0', Math.Max(3, lines[^1].Number.ToString(CultureInfo.InvariantCulture).Length)) + "  ", size)
            : 0;
        var wrapped = Wrap(lines, font, size, availableWidth - numberWidth, options.Wrap);
        // The first line needs only the font size below the top margin and each further line one
        // pitch more. With 756.9 points of height, size 9 and pitch 10.8 that is floor(747.9 /
        // 10.8 + 1) = 70 lines. The floor of 1 covers line spacing below 1, where the first line
        // is taller than the pitch.
        int linesPerPage = Math.Max(1, (int)Math.Floor((availableHeight - size) / linePitch + 1));

        var document = PdfDocument.Create();
        var tags = options.Tagged ? new ConvertTags(document, options.Language) : null;
        // Declared outside the page loop, so the continuation of a line wrapped across a page
        // break joins the same element on the next page.
        PdfReference? paragraph = null;
        // At least one page is produced, even for empty text.
        for (int start = 0; start < Math.Max(1, wrapped.Count); start += linesPerPage)
        {
            var page = document.Pages.Add(options.PageSize);
            var chunk = wrapped.Skip(start).Take(linesPerPage).ToList();
            if (chunk.Count == 0)
                continue;
            page.Overlay(canvas =>
            {
                canvas.BeginText()
                      .SetFont(font.Font, size);
                double top = options.PageSize.Height - options.Margin - size;

                for (int i = 0; i < chunk.Count; i++)
                {
                    var (number, content) = chunk[i];
                    double y = top - i * linePitch;
                    if (number > 0)
                        paragraph = null; // A numbered line begins a new paragraph.

                    if (options.LineNumbers && number > 0)
                    {
                        string label = number.ToString(CultureInfo.InvariantCulture);
                        if (tags is not null)
                            canvas.BeginMarkedContent("Artifact");
                        // Right-aligns the number so that it ends two spaces before the text
                        // column.
                        canvas.SetTextMatrix(1, 0, 0, 1, options.Margin + numberWidth - font.Measure("  ", size) - font.Measure(label, size), y)
                              .ShowText(label);
                        if (tags is not null)
                            canvas.EndMarkedContent();
                    }

                    // A blank line is filler between paragraphs and is not tagged at all.
                    if (content.Length > 0)
                    {
                        if (tags is not null)
                        {
                            paragraph ??= tags.AddElement("P");
                            canvas.BeginMarkedContent("P", tags.Mark(page, paragraph));
                        }
                        canvas.SetTextMatrix(1, 0, 0, 1, options.Margin + numberWidth, y)
                              .ShowText(content);
                        if (tags is not null)
                            canvas.EndMarkedContent();
                    }
                }
                canvas.EndText();
            });
        }
        tags?.Finish();
        return document;
    }

    /// <summary>Reads a text file and creates a PDF from it.</summary>
    public static async Task<PdfDocument> FromTextFileAsync(string path,
        PdfTextToPdfOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        return FromText(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), options);
    }

    /// <summary>The text's lines, with what is not printable replaced.</summary>
    private static List<(int Number, string Content)> Lines(string text, TextFont font, PdfTextToPdfOptions options)
    {
        var lines = new List<(int, string)>();
        int number = 0;
        foreach (var line in text.ReplaceLineEndings("\n").Split('\n'))
        {
            number++;
            var content = new StringBuilder(line.Length);
            foreach (char c in line)
            {
                if (c == '\t')
                    content.Append(' ', options.TabSize - content.Length % options.TabSize);
                else if (!char.IsControl(c))
                    content.Append(font.CanShow(c) ? c : font.Replacement);
            }
            lines.Add((number, content.ToString()));
        }

        // `Split` returns a final empty entry after a trailing line ending: that is not a line.
        if (lines.Count > 1 && lines[^1].Item2.Length == 0)
            lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>Breaks lines at the right margin, preferring to break at a space.</summary>
    private static List<(int Number, string Content)> Wrap(List<(int Number, string Content)> lines,
        TextFont font, double size, double width, bool wrap)
    {
        var wrapped = new List<(int, string)>(lines.Count);
        foreach (var (number, content) in lines)
        {
            if (font.Measure(content, size) <= width)
            {
                wrapped.Add((number, content));
                continue;
            }

            var rest = content.AsSpan();
            bool first = true;
            while (!rest.IsEmpty)
            {
                int fit = Fit(rest, font, size, width);
                if (fit < rest.Length)
                {
                    int space = rest[..fit].LastIndexOf(' ');
                    // A space at index 0 is not used, as breaking after it would emit an empty
                    // continuation line.
                    if (space > 0)
                        fit = space + 1;
                }
                // Continuation pieces carry number 0, so they get no line number and do not start
                // a new paragraph. Spaces at the break are dropped.
                wrapped.Add(((first ? number : 0), rest[..fit].TrimEnd(' ').ToString()));
                // Without wrapping only the first piece is kept, and the rest of the line is cut
                // off.
                if (!wrap)
                    break;
                first = false;
                rest = rest[fit..];
            }
        }
        return wrapped;
    }

    /// <summary>How many of <paramref name="text"/>'s characters fit in <paramref name="width"/>.</summary>
    private static int Fit(ReadOnlySpan<char> text, TextFont font, double size, double width)
    {
        double measured = 0;
        for (int i = 0; i < text.Length; i++)
        {
            measured += font.Width(text[i]) * size / 1000;
            if (measured > width)
                return Math.Max(1, i);
        }
        return text.Length;
    }

    /// <summary>A font chosen for text: standard metrics when there is no embedded one.</summary>
    private sealed class TextFont
    {
        private readonly PdfStandardFontMetrics? _metrics;
        private readonly OpenTypeFont? _program;
        private readonly Dictionary<char, double> _widths = [];

        private TextFont(PdfFont font, PdfStandardFontMetrics? metrics, OpenTypeFont? program)
        {
            Font = font;
            _metrics = metrics;
            _program = program;
            // Runs after the fields are set, because CanShow reads them.
            Replacement = CanShow('?') ? '?' : ' ';
        }

        public PdfFont Font { get; }
        public char Replacement { get; }

        public static TextFont For(PdfTextToPdfOptions options)
        {
            if (options.EmbeddedFont is not { } embedded)
                return new TextFont(options.Font, options.Font.GetMetrics(), null);
            return new TextFont(new PdfEmbeddedFont(embedded), null, embedded);
        }

        /// <summary>Whether the font has something to draw <paramref name="c"/> with.</summary>
        public bool CanShow(char c) => _program is not null
            ? !char.IsSurrogate(c) && _program.HasGlyph(c)
            : ((PdfStandardFont)Font).CanEncode(c);

        /// <summary>The character's advance, in glyph space units.</summary>
        public double Width(char c)
        {
            if (_metrics is not null)
                return _metrics.GetWidth(c);
            if (!_widths.TryGetValue(c, out double width))
            {
                // Converts font units to thousandths of an em and caches them per character. An
                // advance of 1229 in 2048 units per em gives 600.
                width = _program!.GetAdvanceWidth(_program.GetGlyphId(c)) * 1000d / _program.UnitsPerEm;
                _widths[c] = width;
            }
            return width;
        }

        /// <summary>The width of <paramref name="text"/> at <paramref name="size"/>, in points.</summary>
        public double Measure(string text, double size)
            => _metrics is not null
                ? _metrics.MeasureText(text, size)
                : text.Sum(Width) * size / 1000;
    }

    #endregion Text
}
