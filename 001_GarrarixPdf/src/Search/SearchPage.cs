using System.Text;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Extract.TextLayout;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Search;

/// <summary>
/// One indexed page: its plain text, per-character glyph references for box
/// mapping, and the line layout used for paragraph grouping and heading detection.
/// </summary>
internal sealed class SearchPage
{
    private readonly ExtractedPage _page;
    private List<TextSpan>? _words;
    private List<TextSpan>? _paragraphs;
    private List<TextSpan>? _blocks;
    private List<SearchHeading>? _headings;
    private List<SearchHeading>? _taggedHeadings;
    private List<(TextSpan Bounds, List<TextSpan> Cells)>? _tables;
    private readonly Lock _gate = new();
    private readonly Dictionary<(FoldFlags Flags, bool KeepHyphens), (FoldedText Folded, List<TextSpan> Words)> _folded = new();
    private readonly Dictionary<string, List<TextSpan>> _sentences = new(StringComparer.Ordinal);

    // Characters dropped when real line-final hyphens are kept and line ends after
    // suffix hyphens are joined. Kept only if the indexed text actually needs them.
    private bool[] _droppedKeepingHyphens = [];

    // Element spans computed per requested set of types, cached by array reference.
    private readonly Dictionary<string[], Dictionary<PdfStructureElement, (int First, int Last)>> _elementSpans =
        new(ReferenceEqualityComparer.Instance);

    public SearchPage(ExtractedPage page, string label, bool useStructure = false)
    {
        _page = page;
        Index = page.Index;
        Label = label;

        var layout = page.GetLines(TextMode.ReadingOrder);

        // Marked content reading order when the document is tagged: a tag sequence
        // the author wrote is a better order than any coordinate-based guess.
        var pieces = useStructure ? StructureOrder.Pieces(layout) : null;
        IsTagged = pieces != null;
        pieces ??= layout.Select(line => new LinePiece(line, 0, line.Text.Length, null)).ToList();

        // One index entry per line piece, in reading order, separated by line ends.
        var capacity = Math.Max(0, pieces.Count - 1);
        foreach (var line in pieces)
        {
            capacity += line.Length;
        }

        var text = new StringBuilder(capacity);
        var glyphs = new TextGlyph?[capacity];
        var lineOfChar = new int[capacity];
        var index = 0;

        var lines = new List<SearchLine>(pieces.Count);
        for (var pieceIndex = 0; pieceIndex < pieces.Count; pieceIndex++)
        {
            var piece = pieces[pieceIndex];
            var owner = piece.Line;

            if (pieceIndex > 0)
            {
                text.Append('\n');
                glyphs[index] = null;
                // A line end belongs to the line before it. AddBoxes therefore does not split at
                // it, and Dropped[line.End] is that line end.
                lineOfChar[index++] = pieceIndex - 1;
            }

            var start = text.Length;

            // Ranges of one piece are separated by a single space.
            var ranges = piece.Ranges;
            for (var range = 0; range < ranges.Count; range++)
            {
                if (range > 0)
                {
                    text.Append(' ');
                    glyphs[index] = null;
                    lineOfChar[index++] = pieceIndex;
                }

                var (inkStart, inkEnd) = ranges[range];
                text.Append(owner.Text, inkStart, inkEnd - inkStart);
                for (var i = inkStart; i < inkEnd; i++)
                {
                    glyphs[index] = StructureOrder.GlyphAt(owner, i);
                    lineOfChar[index++] = pieceIndex;
                }
            }

            if (piece.IsWholeLine)
            {
                var fontSize = owner.Glyphs.Count == 0 ? 0 : MedianFontSize(owner.Glyphs);
                var bold = owner.Runs.Count > 0 && owner.Runs.All(r => IsBold(r.Font.Name));
                lines.Add(new SearchLine(start, text.Length, owner.Bounds, fontSize, bold,
                    owner.Glyphs.Count > 0 ? owner.Glyphs[0].Angle : 0));
            }
            else
            {
                // Geometry of only the ink that was kept: after a merge the whole
                // line's bounds include other paragraphs and would stop adjacent
                // paragraphs grouping together.
                var kept = new List<TextGlyph>();
                for (var i = start; i < index; i++)
                {
                    // One glyph can back several consecutive characters. It is kept once so it
                    // does not weigh twice in the median size.
                    if (glyphs[i] is { } glyph && (kept.Count == 0 || !ReferenceEquals(kept[^1], glyph)))
                    {
                        kept.Add(glyph);
                    }
                }

                // A piece with no kept glyph falls back to the whole line's bounds.
                var bounds = kept.Count == 0 ? owner.Bounds : TextLine.Union(kept);
                var fontSize = kept.Count == 0 ? 0 : MedianFontSize(kept);
                var bold = kept.Count > 0 && kept.All(g => IsBold(g.Font.Name));
                lines.Add(new SearchLine(start, text.Length, bounds, fontSize, bold,
                    kept.Count > 0 ? kept[0].Angle : 0));
            }
        }

        Text = text.ToString();
        Glyphs = glyphs;
        LineOfChar = lineOfChar;
        Lines = lines;
        // This must be allocated before MarkHyphenation writes to it.
        Dropped = new bool[Text.Length];
        MarkHyphenation();
    }

    public PdfRectangle CropBox => _page.CropBox;
    public int Rotation => _page.Rotation;

    public int Index { get; }

    /// <summary>Whether this page's text order came from the structure tree.</summary>
    public bool IsTagged { get; }
    public string Label { get; }
    public string Text { get; }

    /// <summary>Per-character glyph; null for separators and line-join hyphens.</summary>
    public TextGlyph?[] Glyphs { get; }

    /// <summary>Index into <see cref="Lines"/> for each character.</summary>
    public int[] LineOfChar { get; }

    public IReadOnlyList<SearchLine> Lines { get; }

    /// <summary>
    /// Characters that are a line artifact rather than content: soft hyphens, and
    /// line-final hyphens that were a hyphenation split. Always folded away.
    /// </summary>
    public bool[] Dropped { get; }

    /// <summary>
    /// Whether a line-final hyphen was a real character in the text as extracted.
    /// </summary>
    public bool HasLineEndHyphens => _droppedKeepingHyphens.Length != 0;

    public List<TextSpan> Words
    {
        get
        {
            using var gate = _gate.EnterScope();
            return _words ??= WordSegmenter.Words(Text);
        }
    }
    
    public List<TextSpan> Paragraphs
    {
        get
        {
            using var gate = _gate.EnterScope();
            return _paragraphs ??= IsTagged ? TaggedParagraphs(GroupLines(false)) : GroupLines(false);
        }
    }

    public List<SearchHeading> TaggedHeadings
    {
        get
        {
            // Paragraphs is read before entering the gate, since it takes the gate itself.
            var paragraphs = Paragraphs;
            using var gate = _gate.EnterScope();
            return _taggedHeadings ??= FindTaggedHeadings(paragraphs);
        }
    }
    
    public List<TextSpan> Blocks
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _blocks ??= GroupLines(true);
        }
    }

    /// <summary>
    /// Folds the indexed text with the given options, with hyphenation removed,
    /// returning the folded text and its words.
    /// </summary>
	public (FoldedText Folded, List<TextSpan> Words) Folded(FoldFlags flags) => Folded(flags, false);

    public (FoldedText Folded, List<TextSpan> Words) Folded(FoldFlags flags, bool keepHyphens)
    {
        // Without a variant, both requests share one cache entry, and the empty variant array is
        // never passed to Fold.
        keepHyphens &= HasLineEndHyphens;
        using var scope = _gate.EnterScope();
        if (!_folded.TryGetValue((flags, keepHyphens), out var value))
        {
            var folded = TextFolding.Fold(Text, flags, keepHyphens ? _droppedKeepingHyphens : Dropped);
            value = (folded, WordSegmenter.Words(folded.Text));
            _folded[(flags, keepHyphens)] = value;
        }

        return value;
    }
    
    /// <summary>Detected sentences for the given language, as spans over the indexed text.</summary>
    public List<TextSpan> Sentences(string language)
    {
        // A null language shares its cache entry with an empty one, while the segmenter still
        // receives the original value.
        var key = language ?? string.Empty;

        var paragraphs = Paragraphs;
        
        using (var gate = _gate.EnterScope())
        {
            // Cached per language; paragraph starts are passed as sentence boundaries.
            if (!_sentences.TryGetValue(key, out var sentences))
            {
                sentences = SentenceSegmenter.Sentences(Text, language,
                [
                    ..paragraphs.Select(paragraph => paragraph.Start)
                ]);
                _sentences[key] = sentences;
            }

            return sentences;
        }
    }

    /// <summary>Text that stands out from the surrounding paragraph text.</summary>
    public List<SearchHeading> Headings
    {
        get
        {
            var paragraphs = Paragraphs;
            using var scope = _gate.EnterScope();
            return _headings ??= FindHeadings(paragraphs);
        }
    }

    /// <summary>
    /// Tables detected geometrically, as row spans over the indexed text. Each
    /// row's cells are the spans of their text; cells without indexed text are left out.
    /// </summary>
    public List<(TextSpan Bounds, List<TextSpan> Cells)> TableRows
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _tables ??= FindTables();
        }
    }

    /// <summary>
    /// Whether table detection has already run on this page.
    /// </summary>
    internal bool TablesDetected
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _tables != null;
        }
    }

    /// <summary>The full line (excluding its end) containing a character offset.</summary>
    public TextSpan LineAt(int offset)
    {
        if (Lines.Count == 0)
        {
            return default;
        }

        // Offsets outside the text are clamped, so one past the end maps to the last line.
        var line = Lines[LineOfChar.Length == 0 ? 0 : LineOfChar[Math.Clamp(offset, 0, LineOfChar.Length - 1)]];
        return new TextSpan(line.Start, line.End);
    }

    /// <summary>
    /// The text of a range for display: line ends rendered as spaces, paragraph
    /// breaks as newlines, dropped characters omitted, and marks wrapped in the marker.
    /// </summary>
    public string Display(int start, int end, IReadOnlyList<TextSpan>? marks = null, (string Open, string Close)? marker = null)
    {
        var display = new StringBuilder(end - start);
        var breaks = new HashSet<int>(Paragraphs.Select(paragraph => paragraph.Start));
        for (var opening = start; opening < end; opening++)
        {
            if (marks != null && marker is (var open, _))
            {
                foreach (var mark in marks)
                {
                    if (mark.Start == opening)
                    {
                        display.Append(open);
                    }
                }
            }

            // Marks are still opened and closed at dropped positions. Only the character itself is
            // omitted.
            if (!Dropped[opening])
            {
                var c = Text[opening];
                // A line end before a paragraph start becomes a newline. Other line ends become
                // spaces.
                display.Append(c == '\n' ? (breaks.Contains(opening + 1) ? '\n' : ' ') : c);
            }

            if (marks != null && marker is (_, var close))
            {
                foreach (var mark in marks)
                {
                    if (mark.End == opening + 1)
                    {
                        display.Append(close);
                    }
                }
            }
        }

        return display.ToString();
    }

    /// <summary>
    /// Adds the boxes covering a character span, one per line of extraction the
    /// span touches, so multi-line matches report several locations.
    /// </summary>
    public void AddBoxes(int start, int end, List<PdfTextBox> boxes)
    {
        var line = -1;
        var parts = new List<TextGlyph>();

        void Flush()
        {
            if (parts.Count > 0)
            {
                boxes.Add(PdfTextBox.FromGlyphs(Index, parts));
                parts.Clear();
            }
        }

        for (var i = start; i < end; i++)
        {
            if (LineOfChar[i] != line)
            {
                Flush();
                line = LineOfChar[i];
            }

            if (Glyphs[i] is not { } glyph)
            {
                continue;
            }

            if (parts.Count > 0 && ReferenceEquals(parts[^1], glyph))
            {
                continue;
            }

            // Separators and whitespace add no glyph, so a box covers only ink.
            if (!char.IsWhiteSpace(Text[i]))
            {
                parts.Add(glyph);
            }
        }

        Flush();
    }

    /// <summary>The first real glyph in a span, else null.</summary>
    public TextGlyph? FirstGlyph(int start, int end)
    {
        for (var i = start; i < end; i++)
        {
            if (Glyphs[i] is { } glyph)
            {
                return glyph;
            }
        }

        return null;
    }

    /// <summary>Trims whitespace and dropped characters from both ends of a span.</summary>
    public TextSpan Trim(int start, int end)
    {
        while (start < end && (char.IsWhiteSpace(Text[start]) || Dropped[start]))
        {
            start++;
        }

        while (end > start && (char.IsWhiteSpace(Text[end - 1]) || Dropped[end - 1]))
        {
            end--;
        }

        return new TextSpan(start, end);
    }

    internal static bool IsBold(string fontName) =>
        fontName.Contains("Bold", StringComparison.OrdinalIgnoreCase)
        || fontName.Contains("Black", StringComparison.OrdinalIgnoreCase)
        || fontName.Contains("Heavy", StringComparison.OrdinalIgnoreCase)
        || fontName.Contains("Semibold", StringComparison.OrdinalIgnoreCase);

    private static double MedianFontSize(IReadOnlyList<TextGlyph> glyphs)
    {
        var sizes = new double[glyphs.Count];
        for (var i = 0; i < sizes.Length; i++)
        {
            sizes[i] = glyphs[i].FontSize;
        }

        Array.Sort(sizes);
        // For an even count this takes the upper middle, so sizes 9, 10, 12, 14 give 12.
        return sizes.Length == 0 ? 0 : sizes[sizes.Length / 2];
    }

    /// <summary>
    /// The block element owning a glyph, regardless of type.
    /// </summary>
    public static PdfStructureElement? BlockOf(TextGlyph glyph) =>
        StructureOrder.BlockOf(glyph);
    
    /// <summary>
    /// The span a requested element type's tagging gives a text position: the nearest
    /// matching element above the glyph, trimmed of its padding.
    /// </summary>
    public TextSpan? TaggedSpan(int start, int end, string[] types, out bool tagged)
    {
        tagged = false;

        // The structure element of the first tagged glyph in the range.
        PdfStructureElement? found = null;
        // An empty range still inspects the character at start.
        for (var i = Math.Max(start, 0); i < Math.Min(Math.Max(end, start + 1), Glyphs.Length); i++)
        {
            if (Glyphs[i]?.StructureElement is { } marked)
            {
                // This is set on the first tagged glyph even when no element of the requested
                // types encloses it, in which case null is returned.
                tagged = true;
                found = marked.Closest(types);
                break;
            }
        }

        if (found == null)
        {
            return null;
        }

        // The cache is keyed by array reference, so callers must pass the same array instance to
        // reuse a result. Equal contents in a new array are computed again.
        if (!ElementSpans(types).TryGetValue(found, out var glyphs))
        {
            return null;
        }

        // The element's span runs from its first to its last character, trimmed of padding.
        return Trim(glyphs.First, glyphs.Last + 1);
    }
    
    /// <summary>
    /// Enclosing character spans of each matching element on the page, keyed by
    /// element. Elements with no text of their own are omitted; their glyphs find
    /// their parent's span.
    /// </summary>
    private Dictionary<PdfStructureElement, (int First, int Last)> ElementSpans(string[] types)
    {
        lock (_elementSpans)
        {
            if (_elementSpans.TryGetValue(types, out var cached))
            {
                return cached;
            }
        }
        
        var spans = new Dictionary<PdfStructureElement, (int First, int Last)>(ReferenceEqualityComparer.Instance);

        // Glyphs of one element are mostly adjacent, so the resolution is
        // memoized per run.
        PdfStructureElement? runElement = null;
        PdfStructureElement? matched = null;
        for (var i = 0; i < Glyphs.Length; i++)
        {
            if (Glyphs[i]?.StructureElement is not { } marked)
            {
                continue;
            }

            // Consecutive glyphs of the same marked element reuse the previous resolution,
            // including a null one.
            var element = ReferenceEquals(marked, runElement) ? matched : marked.Closest(types);
            (runElement, matched) = (marked, element);
            if (element == null)
            {
                continue;
            }

            // First is fixed at the first occurrence and Last moves forward. The span therefore
            // encloses everything between them, including characters of other elements.
            spans[element] = spans.TryGetValue(element, out var so) ? (so.First, i) : (i, i);
        }
        
        // The lookup is computed outside the lock, so two threads may compute the same types at
        // once. TryAdd keeps the first result, and both callers get that instance.
        lock (_elementSpans)
        {
            _elementSpans.TryAdd(types, spans);
            return _elementSpans[types];
        }
    }

    /// <summary>
    /// Paragraph spans of a tagged page, the author's block per run of its glyphs.
    /// Runs not under any block fall back to the layout paragraphs they overlap.
    /// </summary>
    private List<TextSpan> TaggedParagraphs(List<TextSpan> layout)
    {
        var result = new List<TextSpan>();
        var runStart = -1;
        var runEnd = -1;
        PdfStructureElement? current = null;
        for (var i = 0; i < Glyphs.Length; i++)
        {
            var glyph = Glyphs[i];
            // Separators and whitespace are skipped, so only a change of block ends a run.
            if (glyph == null || char.IsWhiteSpace(Text[i]))
            {
                continue;
            }

            var block = BlockOf(glyph);
            if (runStart >= 0 && !ReferenceEquals(block, current))
            {
                Flush();
            }

            if (runStart < 0)
            {
                runStart = i;
                current = block;
            }

            runEnd = i + 1;
        }

        Flush();
        result.Sort((a, b) => a.Start.CompareTo(b.Start));
        return result;

        void Flush()
        {
            if (runStart < 0)
            {
                return;
            }

            // A run with no block is cut at the layout paragraph boundaries it overlaps.
            if (current != null)
            {
                result.Add(new TextSpan(runStart, runEnd));
            }
            else
            {
                // A run's glyphs sit on the reading-order lines it covers, so those
                // lines' own paragraph spans are already laid out.
                foreach (var paragraph in layout)
                {
                    var span = Trim(Math.Max(paragraph.Start, runStart), Math.Min(paragraph.End, runEnd));
                    if (span.End > span.Start)
                    {
                        result.Add(span);
                    }
                }
            }

            runStart = -1;
        }
    }

    /// <summary>
    /// Heading spans of a tagged page: paragraphs whose own block is a heading, ranked
    /// by heading level.
    /// </summary>
    private List<SearchHeading> FindTaggedHeadings(List<TextSpan> paragraphs)
    {
        var headings = new List<SearchHeading>();
        foreach (var paragraph in paragraphs)
        {
            var block = BlockOf(FirstGlyph(paragraph.Start, paragraph.End));
            if (block == null || !block.IsHeading)
            {
                continue;
            }

            var text = Text[paragraph.Start..paragraph.End].Replace('\n', ' ').Trim();
            // Rank 100 - level puts higher-level headings first, e.g. level 1 ranks 99 and level 2
            // ranks 98.
            headings.Add(new SearchHeading(Index, paragraph.Start, paragraph.End, text, 100 - block.HeadingLevel));
        }

        return headings;
    }

    /// <summary>
    /// Recognises two forms at a line end: a hyphenation split inside a word, followed
    /// by a lowercase letter, and a hyphen followed by an uppercase letter, which is kept.
    /// What tells them apart is the letters either side.
    /// </summary>
    private void MarkHyphenation()
    {
        List<int>? hyphens = null;
        List<int>? suffixes = null;

        for (var line = 0; line + 1 < Lines.Count; line++)
        {
            var current = Lines[line];
            var next = Lines[line + 1];
            // The last two characters of the current line and the first of the next are read, so
            // shorter lines are skipped.
            if (current.End - current.Start < 2 || next.End <= next.Start)
            {
                continue;
            }

            var dash = Text[current.End - 1];
            var previous = Text[current.End - 2];
            var resumption = Text[next.Start];

            if ((dash is '-' or '\u00AD' or '\u2010') && char.IsLetter(previous) && char.IsLower(resumption))
            {
                Dropped[current.End - 1] = true;
                // Dropping both the hyphen and the line end that follows it joins the word, so
                // "exam-\nple" folds to "example". The line end is always present here because
                // another line follows.
                Dropped[current.End] = true;
                if (dash != '\u00AD')
                {
                    (hyphens ??= []).Add(current.End - 1);
                }
            }
            else if ((dash is '-' or '\u2010') && char.IsLetter(previous) && char.IsUpper(resumption))
            {
                (suffixes ??= []).Add(current.End);
            }
        }

        // Soft hyphens are dropped wherever they occur in the text.
        for (var i = 0; i < Text.Length; i++)
        {
            if (Text[i] == '\u00AD')
            {
                Dropped[i] = true;
            }
        }

        // A variant for folding with hyphens kept: real line-final hyphens stay,
        // and the line end after a hyphen before an uppercase letter is joined.
        if (hyphens != null || suffixes != null)
        {
            var variant = (bool[])Dropped.Clone();
            foreach (var position in hyphens ?? [])
            {
                variant[position] = false;
            }

            foreach (var position in suffixes ?? [])
            {
                variant[position] = true;
            }

            // This stays empty when neither form occurs, which makes HasLineEndHyphens false. It
            // becomes non-empty even when only the uppercase form was found.
            _droppedKeepingHyphens = variant;
        }
    }

    private List<TextSpan> GroupLines(bool blocks)
    {
        var result = new List<TextSpan>();
        if (Lines.Count == 0)
        {
            return result;
        }

        var start = 0;
        var right = Lines[0].Bounds.Right;
        for (var i = 1; i < Lines.Count; i++)
        {
            var previous = Lines[i - 1];
            var line = Lines[i];
            // This is the widest right edge seen in the current group, used for the
            // short-last-line test.
            right = Math.Max(right, previous.Bounds.Right);
            if (Breaks(previous, line, right, blocks))
            {
                result.Add(new TextSpan(Lines[start].Start, previous.End));
                start = i;
                right = line.Bounds.Right;
            }
        }

        result.Add(new TextSpan(Lines[start].Start, Lines[^1].End));
        return result;
    }

    private bool Breaks(SearchLine previous, SearchLine line, double right, bool blocks)
    {
        // Thresholds scale with the larger font size, floored at 1 so a size of 0 still gives
        // non-zero gaps.
        var size = Math.Max(1, Math.Max(previous.FontSize, line.FontSize));
        // A positive gap means the line starts below the previous line's bottom. A line whose top
        // rises more than half a size above the previous top starts a new column.
        var gap = previous.Bounds.Bottom - line.Bounds.Top;
        var risesToNext = line.Bounds.Top > previous.Bounds.Top + size * 0.5;
        // Lines that share no horizontal extent are never joined.
        var indents = line.Bounds.Left > previous.Bounds.Right || line.Bounds.Right < previous.Bounds.Left;
        // With size 10: a gap over 15, a column jump or a change of angle breaks both blocks and
        // paragraphs.
        if (risesToNext || indents || gap > size * 1.5 || previous.Angle != line.Angle)
        {
            return true;
        }

        if (blocks)
        {
            return false;
        }

        // Paragraphs also break on a gap over 6, a size difference over 1.5 or a change of
        // boldness.
        if (gap > size * 0.6 || Math.Abs(previous.FontSize - line.FontSize) > size * 0.15 || previous.Bold != line.Bold)
        {
            return true;
        }

        var trailing = Text.AsSpan(previous.Start, previous.End - previous.Start).TrimEnd();
        var sentenceEnd = trailing.Length > 0 && (trailing[^1] is '.' or '!' or '?' or ':' or '…');
        // After a sentence end, a first-line indent over 8, or a previous line ending more than 30
        // short of the widest right edge so far, starts a paragraph.
        return sentenceEnd && (line.Bounds.Left > previous.Bounds.Left + size * 0.8 || previous.Bounds.Right < right - size * 3);
    }

    // ---- headings ----------------------------------------------------------------------

    /// <summary>
    /// Headings are short paragraphs of at most three lines, not ending like a sentence,
    /// that are set larger than the body size, or in bold at body size on pages where
    /// bold is not the norm.
    /// </summary>
    private List<SearchHeading> FindHeadings(List<TextSpan> paragraphs)
    {
        var headings = new List<SearchHeading>();
        if (Lines.Count == 0)
        {
            return headings;
        }

        // The body size is the size the page is mostly set in.
        var body = Lines.GroupBy(l => Math.Round((double)l.FontSize, 1))
            .OrderByDescending(g => g.Sum(l => l.End - l.Start))
            .First().Key;

        // Bold is only a signal on pages where bold is not the norm itself,
        // weighted by letters so one bold word cannot out-vote pages of bold prose.
        var boldIsNotability = Lines.Where(l => Math.Round((double)l.FontSize, 1) == body)
            .Sum(l => l.Bold ? l.End - l.Start : -(l.End - l.Start)) > 0;

        foreach (var paragraph in paragraphs)
        {
            var line = Lines[LineOfChar[paragraph.Start]];
            var text = Text[paragraph.Start..paragraph.End].Replace('\n', ' ').Trim();
            var plausible = text.Length != 0 && text.Length <= 120
                && LineOfChar[paragraph.End - 1] - LineOfChar[paragraph.Start] <= 2
                && text[^1] is not (',' or '.' or ';');
            if (!plausible)
            {
                continue;
            }

            // With body 10, a larger heading needs at least 11.5 and a bold one at least 9.5. Only
            // the paragraph's first line is measured.
            var larger = line.FontSize >= body * 1.15;
            var bold = line.Bold && !boldIsNotability && line.FontSize >= body * 0.95;
            if (larger || bold)
            {
                headings.Add(new SearchHeading(Index, paragraph.Start, paragraph.End, text,
                    line.FontSize + (line.Bold ? 0.5 : 0)));
            }
        }

        return headings;
    }

    // ---- tables ------------------------------------------------------------------------

    /// <summary>
    /// Rows of the tables detected on the page, each with the spans of its cells' text.
    /// Detection failures yield no rows.
    /// </summary>
    private List<(TextSpan Bounds, List<TextSpan> Cells)> FindTables()
    {
        var tables = new List<(TextSpan, List<TextSpan>)>();

        IReadOnlyList<DetectedTable> detected;
        try
        {
            detected = _page.DetectTables();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return tables;
        }

        if (detected.Count == 0)
        {
            return tables;
        }

        // Glyphs map to a character span through an index built once per page.
        var spans = new Dictionary<TextGlyph, List<int>>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < Glyphs.Length; i++)
        {
            if (Glyphs[i] is { } glyph)
            {
                if (!spans.TryGetValue(glyph, out var list))
                {
                    // Indices are added in ascending order, so chars[0] is a glyph's first
                    // character and chars[^1] its last.
                    spans[glyph] = list = [];
                }

                list.Add(i);
            }
        }

        foreach (var table in detected)
        {
            foreach (var row in table.Rows)
            {
                var cells = new List<TextSpan>();
                foreach (var cell in row.Cells)
                {
                    // A cell's span runs from the first to the last indexed character
                    // of its glyphs.
                    var first = int.MaxValue;
                    var last = -1;
                    foreach (var glyph in cell.Glyphs)
                    {
                        if (spans.TryGetValue(glyph, out var chars))
                        {
                            first = Math.Min(first, chars[0]);
                            last = Math.Max(last, chars[^1]);
                        }
                    }

                    if (last >= 0)
                    {
                        cells.Add(new TextSpan(first, last + 1));
                    }
                }

                if (cells.Count > 0)
                {
                    // A row spans from its earliest cell start to its latest cell end. Rows with
                    // no indexed cells are left out.
                    tables.Add((new TextSpan(cells.Min(c => c.Start), cells.Max(c => c.End)), cells));
                }
            }
        }

        return tables;
    }

}
