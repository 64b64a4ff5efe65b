/*
 * Keeps a document's page label ranges in a sorted list keyed by start page. The list is read
 * lazily from the catalog's PageLabels number tree on first use. Every change rewrites the whole
 * catalog entry. GetLabel picks the last range starting at or before a page and formats its
 * running number with the range's prefix. The page collection calls OnInserted and OnRemoved so
 * that ranges follow the pages they label. Both return early when there are no labels, so a
 * document without labels never has its tree read.
 */
using System.Text;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A run of page labels: numbered from the page where it starts, then
/// counting up.
/// </summary>
public sealed record PdfPageLabelRange(int StartPage, PdfPageLabelStyle Style, string? Prefix = null,
                                       int FirstNumber = 1);

/// <summary>
/// The logical page numbering of a document - the labels that are printed on
/// the pages, as opposed to their positions in the file (ISO 32000-2:2020,
/// 12.4.2). A label is a prefix and a number in a style.
/// </summary>
public sealed class PdfPageLabels : IReadOnlyList<PdfPageLabelRange>
{
    private readonly PdfDocument document;
    /// <summary>
    /// Null until first accessed through Ranges, which fills it from the catalog.
    /// </summary>
    private SortedList<int, PdfPageLabelRange>? ranges;

    internal PdfPageLabels(PdfDocument document) => this.document = document;

    public int Count => Ranges.Count;

    private SortedList<int, PdfPageLabelRange> Ranges => ranges ??= Read();

    public PdfPageLabelRange this[int index] => Ranges.Values[index];

    /// <summary>
    /// Labels the pages from a page on. Labels that start before that page
    /// are kept.
    /// </summary>
    public PdfPageLabels Set(int startPage, PdfPageLabelStyle style, string? prefix = null,
                             int firstNumber = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(startPage);
        ArgumentOutOfRangeException.ThrowIfLessThan(firstNumber, 1);
        if (!Enum.IsDefined(style))
        {
            throw new ArgumentOutOfRangeException(nameof(style), style, "Unknown page label style.");
        }

        // Indexing by start page replaces any range already starting there. An empty prefix is
        // stored as null so Write leaves out the P entry.
        Ranges[startPage] = new PdfPageLabelRange(startPage, style,
            string.IsNullOrEmpty(prefix) ? null : prefix, firstNumber);
        Write();
        return this;
    }

    /// <summary>Removes the label that starts at a page.</summary>
    public bool Remove(int startPage)
    {
        if (!Ranges.Remove(startPage))
        {
            return false;
        }

        Write();
        return true;
    }

    /// <summary>Removes all the labels.</summary>
    public void Clear()
    {
        Ranges.Clear();
        Write();
    }

    /// <summary>
    /// The label printed on a page - its own number when no label covers it.
    /// </summary>
    public string GetLabel(int pageIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);

        // Values come in ascending start order, so the loop stops at the first range past the page
        // and keeps the one before it. Example: ranges at 0 (lower Roman) and 4 (Arabic); page 6
        // picks the range at 4 and gets number 1 + 6 - 4 = 3, giving "3".
        PdfPageLabelRange? range = null;
        foreach (var candidate in Ranges.Values)
        {
            if (candidate.StartPage > pageIndex)
            {
                break;
            }

            range = candidate;
        }

        if (range is null)
        {
            // With no covering range, the label is the one-based position.
            return (pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Computed in long so a FirstNumber near int.MaxValue plus the offset cannot overflow.
        var number = (long)range.FirstNumber + pageIndex - range.StartPage;
        return (range.Prefix ?? string.Empty) + Format(number, range.Style);
    }

    /// <summary>The index of the first page with such a label, or -1.</summary>
    public int FindPage(string label)
    {
        ArgumentNullException.ThrowIfNull(label);
        // A linear scan that calls GetLabel for every page, and each call walks the ranges again.
        for (var i = 0; i < document.Pages.Count; i++)
        {
            if (GetLabel(i) == label)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Writes a number in a style - without the prefix.</summary>
    public static string Format(long number, PdfPageLabelStyle style)
    {
        // Numbers below one are rejected. The None style yields an empty string, so such a label
        // is its prefix alone.
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        return style switch
        {
            PdfPageLabelStyle.None => string.Empty,
            PdfPageLabelStyle.UppercaseRoman => Roman(number),
            PdfPageLabelStyle.LowercaseRoman => Roman(number).ToLowerInvariant(),
            PdfPageLabelStyle.UppercaseLetters => Letters(number, 'A'),
            PdfPageLabelStyle.LowercaseLetters => Letters(number, 'a'),
            _ => number.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    public IEnumerator<PdfPageLabelRange> GetEnumerator() => Ranges.Values.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Called when pages are inserted: the ranges behind them move.</summary>
    internal void OnInserted(int index, int count)
    {
        if (count == 0 || !HasLabels())
        {
            return;
        }

        // Ranges starting at or before the insertion index stay put, so inserted pages join the
        // range already there. Example: inserting 2 pages at 3 leaves a range at 3 unchanged and
        // moves a range at 5 to 7.
        Replace([.. Ranges.Values.Select(r => r.StartPage <= index ? r : r with { StartPage = r.StartPage + count })]);
    }

    /// <summary>Called when a page is removed: the labels behind it move up.</summary>
    internal void OnRemoved(int index)
    {
        if (!HasLabels())
        {
            return;
        }

        // A range that starts where the next one starts is shadowed by it.
        var shifted = new List<PdfPageLabelRange>();
        foreach (var range in Ranges.Values)
        {
            // Starts after the removed page move down by one. Example: with ranges at 2 and 3,
            // removing page 2 moves the range at 3 to 2. The check below then lets it replace the
            // earlier range there.
            var start = range.StartPage > index ? range.StartPage - 1 : range.StartPage;
            if (shifted.Count > 0 && shifted[^1].StartPage == start)
            {
                shifted[^1] = range with { StartPage = start };
            }
            else
            {
                shifted.Add(range with { StartPage = start });
            }
        }

        Replace(shifted);
    }

    private static string Roman(long number)
    {
        ReadOnlySpan<int> values = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
        string[] symbols = ["M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"];

        var result = new StringBuilder();
        // Thousands are written as repeated M, capped at 10000, and the loop starts after the 1000
        // entry. Example: 1994 gives "M", then 994 gives CM, XC and IV, producing "MCMXCIV".
        result.Append('M', (int)Math.Min(number / 1000, 10000));
        number %= 1000;
        for (var i = 1; i < values.Length && number > 0; i++)
        {
            while (number >= values[i])
            {
                result.Append(symbols[i]);
                number -= values[i];
            }
        }

        return result.ToString();
    }

    private static string Letters(long number, char first)
    {
        // The letter cycles every 26 numbers and is repeated once per cycle, capped at 10000. So 1
        // is "A", 26 is "Z", 27 is "AA" and 53 is "AAA".
        var symbol = (char)(first + (number - 1) % 26);
        var count = (int)Math.Min((number - 1) / 26 + 1, 10000);
        return new string(symbol, count);
    }

    /// <summary>
    /// Write never calls this for None, so the default branch serves Arabic.
    /// </summary>
    private static PdfName StyleName(PdfPageLabelStyle style) => style switch
    {
        PdfPageLabelStyle.UppercaseRoman => DocumentNames.StyleRomanUpper,
        PdfPageLabelStyle.LowercaseRoman => DocumentNames.StyleRomanLower,
        PdfPageLabelStyle.UppercaseLetters => DocumentNames.StyleLettersUpper,
        PdfPageLabelStyle.LowercaseLetters => DocumentNames.StyleLettersLower,
        _ => DocumentNames.StyleDecimal
    };

    private static PdfPageLabelStyle StyleOf(PdfName? name)
    {
        // A label dictionary without S means no numeric part. Write likewise omits S for None, so
        // this style survives a round trip.
        if (name is null)
        {
            return PdfPageLabelStyle.None;
        }

        if (name.Equals(DocumentNames.StyleRomanUpper))
        {
            return PdfPageLabelStyle.UppercaseRoman;
        }

        if (name.Equals(DocumentNames.StyleRomanLower))
        {
            return PdfPageLabelStyle.LowercaseRoman;
        }

        if (name.Equals(DocumentNames.StyleLettersUpper))
        {
            return PdfPageLabelStyle.UppercaseLetters;
        }

        return name.Equals(DocumentNames.StyleLettersLower)
            ? PdfPageLabelStyle.LowercaseLetters
            : PdfPageLabelStyle.Arabic;
    }

    /// <summary>
    /// When ranges have not been loaded yet, only the catalog key is checked, which avoids parsing
    /// the tree.
    /// </summary>
    private bool HasLabels() => ranges is { Count: > 0 } || (ranges is null && document.File.Catalog.ContainsKey(DocumentNames.PageLabels));

    private void Replace(IEnumerable<PdfPageLabelRange> replacement)
    {
        // The target is cleared before the replacement is enumerated. Callers therefore pass an
        // already materialized list, not a lazy query over these same ranges.
        var target = Ranges;
        target.Clear();
        foreach (var range in replacement)
        {
            target[range.StartPage] = range;
        }

        Write();
    }

    private SortedList<int, PdfPageLabelRange> Read()
    {
        var result = new SortedList<int, PdfPageLabelRange>();
        foreach (var (key, value) in PdfNameTree.ReadNumbers(document.File.Catalog.GetDictionary(DocumentNames.PageLabels)))
        {
            // Keys outside the int range and values that are not dictionaries are skipped. An St
            // outside 1 to int.MaxValue falls back to 1.
            if (key is < 0 or > int.MaxValue)
            {
                continue;
            }

            if (value.Resolve() is not PdfDictionary label)
            {
                continue;
            }

            var first = label.TryGetInteger(DocumentNames.St, out var start) && start is >= 1 and <= int.MaxValue
                ? (int)start
                : 1;
            var prefix = Cos.Text(label.Get(DocumentNames.P));
            result[(int)key] = new PdfPageLabelRange((int)key, StyleOf(label.GetName(DocumentNames.S)),
                string.IsNullOrEmpty(prefix) ? null : prefix, first);
        }

        return result;
    }

    private void Write()
    {
        var catalog = document.File.Catalog;
        // With no ranges left, the whole PageLabels entry is dropped rather than written empty.
        if (Ranges.Count == 0)
        {
            catalog.Remove(DocumentNames.PageLabels);
            return;
        }

        var flat = new PdfArray();
        foreach (var range in Ranges.Values)
        {
            var label = new PdfDictionary();
            // Default values are left out: S for None, P when there is no prefix and St when it is
            // 1. Read restores each of these to the same default.
            if (range.Style is not PdfPageLabelStyle.None)
            {
                label[DocumentNames.S] = StyleName(range.Style);
            }

            if (range.Prefix is not null)
            {
                label[DocumentNames.P] = new PdfString(range.Prefix);
            }

            if (range.FirstNumber != 1)
            {
                label[DocumentNames.St] = PdfInteger.Of(range.FirstNumber);
            }

            flat.Add(PdfInteger.Of(range.StartPage));
            flat.Add(label);
        }

        // Always written as a single flat Nums array with no Kids, replacing whatever tree was
        // read.
        catalog[DocumentNames.PageLabels] = new PdfDictionary { [DocumentNames.Nums] = flat };
    }
}
