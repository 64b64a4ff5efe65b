using System.Globalization;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Tools;

/// <summary>What became of a run of text between two document copies.</summary>
public enum PdfTextChangeKind
{
    /// <summary>Text that appears only in the later copy.</summary>
    Inserted,

    /// <summary>Text that appears only in the earlier copy.</summary>
    Deleted,

    /// <summary>Text the two copies spell differently.</summary>
    Changed,
}

/// <summary>One run of changed text.</summary>
/// <remarks>Record with init-only members: copy and override with a record expression. The
/// positional constructor populates every member.</remarks>
public sealed record PdfTextChange(
    PdfTextChangeKind Kind,
    string Before,
    string After,
    int PageBefore,
    int PageAfter,
    IReadOnlyList<PdfRectangle> BoundsBefore,
    IReadOnlyList<PdfRectangle> BoundsAfter)
{
    /// <summary>The page the change is read on: the earlier copy's, except for text that only the
    /// later copy carries.</summary>
    public int Page => Kind is PdfTextChangeKind.Inserted ? PageAfter : PageBefore;

    /// <summary>A one-line reading of the change, page first.</summary>
    public override string ToString() => Kind switch
    {
        PdfTextChangeKind.Inserted => string.Create(CultureInfo.InvariantCulture,
            $"p{Page}: inserted '{After}'"),
        PdfTextChangeKind.Deleted => string.Create(CultureInfo.InvariantCulture,
            $"p{Page}: deleted '{Before}'"),
        _ => string.Create(CultureInfo.InvariantCulture,
            $"p{Page}: '{Before}' -> '{After}'"),
    };
}

/// <summary>Folding choices of the text comparison.</summary>
/// <remarks>Record with init-only members: copy and override with a record expression.</remarks>
public sealed record PdfTextCompareOptions
{
    /// <summary>Gets whether letter case folds away; default off, a case change being a change.</summary>
    public bool IgnoreCase { get; init; }

    /// <summary>Gets whether punctuation is ignored in the comparison; default off.</summary>
    public bool IgnorePunctuation { get; init; }

    /// <summary>
    /// Gets the edit limit of the comparison; 4000 by default.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The value is negative.</exception>
    public int MaxEdits
    {
        get;
        // The check runs when the options are built, so a record expression with a negative value
        // throws at that point, not during a comparison.
        init
        {
            // Zero is accepted, and only negative values are rejected.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            field = value;
        }
    } = 4000;
}

/// <summary>
/// Compares the text of two copies of a document, word by word in reading order, and reports the runs of
/// words that were inserted, deleted or changed, with where they stand on the pages.
/// </summary>
public static class PdfTextComparison
{
    /// <summary>The changes that turn the text of <paramref name="before"/> into that of
    /// <paramref name="after"/>, in reading order.</summary>
    /// <param name="before">The earlier copy.</param>
    /// <param name="after">The later copy.</param>
    /// <param name="options">How the words are folded before they are compared; the defaults when omitted.</param>
    /// <exception cref="ArgumentNullException">A document is <see langword="null"/>.</exception>
    public static IReadOnlyList<PdfTextChange> Compare(PdfDocument before, PdfDocument after, PdfTextCompareOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        options ??= new PdfTextCompareOptions();
        var oldWords = Words(before);
        var newWords = Words(after);
        // Each folded spelling gets one identifier, so the comparison runs on numbers.
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        int[] Keys(List<Word> words)
        {
            var keys = new List<int>(words.Count);
            foreach (var word in words)
            {
                var key = Fold(word.Text, options);
                keys.Add(ids.TryGetValue(key, out var id) ? id : ids[key] = ids.Count);
            }
            return [.. keys];
        }
        oldWords.RemoveAll(word => Fold(word.Text, options).Length == 0);
        newWords.RemoveAll(word => Fold(word.Text, options).Length == 0);
        var hunks = MyersDiff.Diff(Keys(oldWords), Keys(newWords), options.MaxEdits);
        var changes = new List<PdfTextChange>(hunks.Count);
        foreach (var hunk in hunks)
        {
            var deleted = oldWords.GetRange(hunk.OldStart, hunk.DeleteCount);
            var inserted = newWords.GetRange(hunk.NewStart, hunk.InsertCount);
            var kind = deleted.Count == 0 ? PdfTextChangeKind.Inserted
                : inserted.Count == 0 ? PdfTextChangeKind.Deleted
                : PdfTextChangeKind.Changed;
            changes.Add(new PdfTextChange(
                kind,
                string.Join(' ', deleted.Select(w => w.Text)),
                string.Join(' ', inserted.Select(w => w.Text)),
                PageAt(oldWords, hunk.OldStart),
                PageAt(newWords, hunk.NewStart),
                [.. deleted.Select(w => w.Bounds)],
                [.. inserted.Select(w => w.Bounds)]));
        }
        return changes;
    }

    /// <summary>A word of the text, with its one-based page and its box.</summary>
    private readonly record struct Word(string Text, int Page, PdfRectangle Bounds);

    /// <summary>The page of the word at <paramref name="index"/>, or of the last word when the run is at the
    /// end; 1 for a copy without words.</summary>
    private static int PageAt(List<Word> words, int index) =>
        index < words.Count ? words[index].Page : words.Count > 0 ? words[^1].Page : 1;

    private static string Fold(string word, PdfTextCompareOptions options)
    {
        if (options.IgnorePunctuation)
            word = string.Concat(word.Where(c => !char.IsPunctuation(c) && !char.IsSymbol(c)));
        return options.IgnoreCase ? word.ToLower(CultureInfo.InvariantCulture) : word;
    }

    /// <summary>The words of every page in reading order, each boxed by the glyphs it was read from.</summary>
    private static List<Word> Words(PdfDocument document)
    {
        document.Commit();
        var extractor = new PdfExtractor(document.File);
        var words = new List<Word>();
        foreach (var page in extractor.GetPages())
        {
            foreach (var line in page.GetLines())
            {
                var text = line.Text;
                var start = -1;
                for (var i = 0; i <= text.Length; i++)
                {
                    if (i < text.Length && !char.IsWhiteSpace(text[i]))
                    {
                        if (start < 0) start = i;
                        continue;
                    }
                    if (start >= 0)
                    {
                        words.Add(new Word(text[start..i], page.PageNumber, Bounds(line, start, i)));
                        start = -1;
                    }
                }
            }
        }
        return words;
    }

    /// <summary>The box of the characters from <paramref name="start"/> to <paramref name="end"/> of a line: its
    /// glyphs' union, or the line's box when the characters are not mapped to glyphs.</summary>
    private static PdfRectangle Bounds(TextLine line, int start, int end)
    {
        var map = line.CharacterGlyphs;
        if (map.Length < end)
            return line.Bounds;
        var glyphs = new List<TextGlyph>();
        for (var i = start; i < end; i++)
        {
            var at = map[i];
            if (at >= 0 && at < line.Glyphs.Count && (glyphs.Count == 0 || !ReferenceEquals(glyphs[^1], line.Glyphs[at])))
                glyphs.Add(line.Glyphs[at]);
        }
        return glyphs.Count == 0 ? line.Bounds : TextLine.Union(glyphs);
    }
}
