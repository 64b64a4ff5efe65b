using System.Globalization;
using System.Text;
using Garrarix.Pdf.Extract.TextLayout;

namespace Garrarix.Pdf.Search;

/// <summary>
/// Start[k]..End[k] is the original UTF-16 range behind Text[k], and all three have the same
/// length. A character that folds to several, such as a ligature or "ß" → "ss", repeats its range.
/// </summary>
internal sealed class FoldedText(string text, int[] start, int[] end)
{
    public string Text { get; } = text;
    public int[] Start { get; } = start;
    public int[] End { get; } = end;
}

internal static class TextFolding
{
    // Base letters for code points 0xC0..0x17F (Latin-1 Supplement and Latin
    // Extended-A); '.' = no single base letter.
    private const string LatinBase = "AAAAAA.CEEEEIIII.NOOOOO..UUUUY..aaaaaa.ceeeeiiii.nooooo..uuuuy.yAaAaAaCcCcCcCcDd..EeEeEeEeEeGgGgGgGgHh..IiIiIiIiI...JjKk.LlLlLl....NnNnNn...OoOoOo..RrRrRrSsSsSsSsTtTt..UuUuUuUuUuUuWwYyYZzZzZz.";

    /// <summary>Folds original text into comparison text with an index map;
    /// equivalent to Fold(source, flags, null).</summary>
    public static FoldedText Fold(string source, FoldFlags flags) => Fold(source, flags, null);

    /// <summary>Folds text, optionally skipping caller-identified code points;
    /// <paramref name="dropped"/> is indexed by original UTF-16 offset, matching the
    /// index map. Runs of whitespace collapse to a single space.</summary>
    public static FoldedText Fold(string source, FoldFlags flags, bool[]? dropped)
    {
        var text = new StringBuilder(source.Length);
        var start = new List<int>(source.Length);
        var end = new List<int>(source.Length);
        var codePointFolds = new Dictionary<int, string>();
        var clusterFolds = new Dictionary<string, string>(StringComparer.Ordinal);
        // Starting as if after a separator drops leading whitespace.
        bool separator = true;
        for (int index = 0; index < source.Length; index++)
        {
            // dropped must cover every index of source.
            if (dropped != null && dropped[index]) continue;
            char character = source[index];
            int length = 1;
            int code = character;
            // A lone surrogate is folded on its own as a one-unit code.
            if (char.IsHighSurrogate(character) && index + 1 < source.Length && char.IsLowSurrogate(source[index + 1]))
            {
                code = char.ConvertToUtf32(character, source[index + 1]);
                length = 2;
            }
            if (IsSpace(code))
            {
                // Only the first whitespace in a run emits a space, mapped to that character.
                if (!separator)
                {
                    text.Append(' ');
                    start.Add(index);
                    end.Add(index + length);
                }
                separator = true;
                index += length - 1;
                continue;
            }
            // Soft hyphens, zero-width characters and byte order marks are dropped so
            // they never split or pollute a word.
            if (code is 0xAD or >= 0x200B and <= 0x200D or 0xFEFF)
                continue;
            // A base character followed by combining marks folds as a unit, memoized
            // per cluster inside a fold.
            int clusterEnd = ClusterEnd(source, index + length, dropped);
            // This path is taken only when at least one combining mark follows.
            if (clusterEnd > index + length)
            {
                string clusterOriginal = source[index..clusterEnd];
                if (!clusterFolds.TryGetValue(clusterOriginal, out var clusterMapped))
                    clusterFolds[clusterOriginal] = clusterMapped = MapCluster(clusterOriginal, flags);
                foreach (char mapped in clusterMapped)
                {
                    text.Append(mapped);
                    start.Add(index);
                    end.Add(clusterEnd);
                }
                separator = false;
                // The index lands on the last mark so the loop increment moves past the cluster.
                index = clusterEnd - 1;
                continue;
            }
            // ASCII skips normalization and the memo; only case folding applies.
            if (code < 128)
            {
                text.Append((flags & FoldFlags.Case) != 0 ? char.ToLowerInvariant(character) : character);
                start.Add(index);
                end.Add(index + 1);
                separator = false;
                index += length - 1;
                continue;
            }
            // The memo lives for one call only.
            if (!codePointFolds.TryGetValue(code, out var codePointMapped))
                codePointFolds[code] = codePointMapped = Map(code, flags);
            foreach (char character2 in codePointMapped)
            {
                text.Append(character2);
                start.Add(index);
                end.Add(index + length);
            }
            separator = false;
            index += length - 1;
        }
        // A trailing separator is dropped.
        if (text.Length > 0 && text[^1] == ' ')
        {
            // The map entries go with the space so the arrays stay parallel to Text.
            text.Length--;
            start.RemoveAt(start.Count - 1);
            end.RemoveAt(end.Count - 1);
        }

        var folded = new FoldedText(text.ToString(), start.ToArray(), end.ToArray());

        // Numbers are folded on already-folded text, so fullwidth digits arrive here as ASCII.
        return (flags & FoldFlags.Numbers) == 0 ? folded : FoldNumbers(folded);
    }

    /// <summary>Exclusive end of the run of combining marks starting at index. A
    /// dropped code point inside the run ends the cluster at index.</summary>
    private static int ClusterEnd(string source, int index, bool[]? dropped)
    {
        int after = index;
        // No combining mark lies below U+0300, so most text skips the category lookup.
        while (after < source.Length && source[after] >= 0x300)
        {
            int width = char.IsHighSurrogate(source[after]) && after + 1 < source.Length
                && char.IsLowSurrogate(source[after + 1]) ? 2 : 1;
            var category = CharUnicodeInfo.GetUnicodeCategory(source, after);
            bool ignorable = category is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
            if (!ignorable) break;
            // The base character then folds alone. The marks after it are folded or skipped one by
            // one later.
            if (dropped != null && dropped[after]) return index; // break the cluster
            after += width;
        }
        return after;
    }

    /// <summary>Maps a base character with its combining marks, composed with NFC,
    /// to its folded text.</summary>
    private static string MapCluster(string cluster, FoldFlags flags)
    {
        // NFC composes "a" + U+0308 into one "ä", so a cluster gets the same single-character
        // rules (umlauts, LatinBase) as precomposed text.
        string normalized = UnicodeNormalization.NormalizeC(cluster);
        return normalized.Length == 1 || (normalized.Length == 2
            && char.IsSurrogatePair(normalized[0], normalized[1]))
            ? Map(char.ConvertToUtf32(normalized, 0), flags)
            : MapText(normalized, flags);
    }

    /// <summary>Search-only number pass: each run of ASCII digits that does not follow
    /// a letter or digit, with inner '.', ',' or '\'' separators between digits, is
    /// replaced by its canonical number; every emitted character maps to the whole
    /// run.</summary>
    private static FoldedText FoldNumbers(FoldedText folded)
    {
        string text = folded.Text;
        var builder = new StringBuilder(text.Length);
        var starts = new List<int>(text.Length);
        var ends = new List<int>(text.Length);
        int index = 0;
        while (index < text.Length)
        {
            // Digits right after a letter or digit are copied as they are, so "a1,5" stays
            // unchanged.
            if (!char.IsAsciiDigit(text[index]) || (index > 0 && char.IsAsciiLetterOrDigit(text[index - 1])))
            {
                builder.Append(text[index]);
                starts.Add(folded.Start[index]);
                ends.Add(folded.End[index]);
                index++;
                continue;
            }
            int runEnd = index;
            // A separator joins the run only between two digits, so the run in "1,234." ends
            // before the final period.
            while (runEnd < text.Length && (char.IsAsciiDigit(text[runEnd])
                || (text[runEnd] is '.' or ',' or '\'' && runEnd + 1 < text.Length
                && char.IsAsciiDigit(text[runEnd + 1]) && runEnd > index)))
                runEnd++;
            // For example, "1.234,56" → "1234.56".
            string reMapped = CanonicalNumber(text.AsSpan(index, runEnd - index));
            // Every emitted character maps to the whole original number, separators included.
            int runStart = folded.Start[index];
            int runLast = folded.End[runEnd - 1];
            foreach (char emitted in reMapped)
            {
                builder.Append(emitted);
                starts.Add(runStart);
                ends.Add(runLast);
            }
            index = runEnd;
        }
        return new FoldedText(builder.ToString(), [.. starts], [.. ends]);
    }

    /// <summary>Canonicalizes a numeric run to ASCII digits and '.' so 1,234.56 and
    /// 1.234,56 fold identically: with both '.' and ',' present the last one is the
    /// decimal point; with only one kind, a repeated separator or one followed by
    /// exactly three digits groups thousands, otherwise it is the decimal point.</summary>
    internal static string CanonicalNumber(ReadOnlySpan<char> number)
    {
        // Examples: "1,234" → "1234" (three digits after a single comma), "3,5" → "3.5",
        // "1.234.567" → "1234567". Apostrophes are always dropped and never become the decimal
        // point.
        int last = number.LastIndexOf('.');
        int lastComma = number.LastIndexOf(',');
        int decimal_ = -1;
        if (last >= 0 && lastComma >= 0) decimal_ = Math.Max(last, lastComma);
        else if (last >= 0 || lastComma >= 0)
        {
            char separator = last >= 0 ? '.' : ',';
            int at = Math.Max(last, lastComma);
            bool repeated = number.Count(separator) > 1;
            int after = number.Length - at - 1;
            if (!repeated && after != 3)
                decimal_ = at;
        }
        // A separator after the decimal point voids it.
        if (decimal_ >= 0 && number[(decimal_ + 1)..].ContainsAny(".,".AsSpan()))
            decimal_ = -1;
        var builder = new StringBuilder(number.Length);
        for (int i = 0; i < number.Length; i++)
        {
            if (char.IsAsciiDigit(number[i])) builder.Append(number[i]);
            else if (i == decimal_) builder.Append('.');
        }
        return builder.ToString();
    }

    /// <summary>Maps a scalar to its folded text: dashes and minus signs become '-',
    /// single quotes, primes and accents '\'', double quotes and guillemets '"';
    /// anything else goes through MapText.</summary>
    public static string Map(int cp, FoldFlags flags) => cp switch
    {
        >= 8208 and <= 8213 or 8722 or 65112 or 65123 or 65293 => "-",
        >= 8216 and <= 8219 or 8242 or '\u00B4' or 700 => "'",
        >= 8220 and <= 8223 or 8243 or '\u00AB' or '\u00BB' or >= 8249 and <= 8250 => "\"",
        >= 0xD800 and <= 0xDFFF => ((char)cp).ToString(),
        _ => MapText(char.ConvertFromUtf32(cp), flags),
    };

    private static string MapText(string text, FoldFlags flags)
    {
        // Compatibility runs first so ligatures and fullwidth forms are plain letters before the
        // other steps.
        text = Compatibility(text);
        // Umlauts expand before marks are removed. In the other order "ä" would reach "a" instead
        // of "ae".
        if ((flags & FoldFlags.Umlauts) != 0) text = ExpandUmlauts(text);
        if ((flags & FoldFlags.Diacritics) != 0) text = RemoveMarks(text);
        // ToLowerInvariant keeps "ß", so it becomes "ss" here.
        if ((flags & FoldFlags.Case) != 0)
            text = text.ToLowerInvariant().Replace("ß", "ss", StringComparison.Ordinal)
                .Replace("ẞ", "ss", StringComparison.Ordinal);
        return text;
    }

    public static bool IsSpace(int cp) => cp is '\t' or '\n' or 11 or 12 or '\r'
        or ' ' or 0x85 or 0xA0
        or >= 0x2000 and <= 0x200A or 0x2028 or 0x2029 or 0x202F or 0x205F
        or 0x3000;

    // German umlaut expansion for single-character text: ö and oe fold together.
    private static string ExpandUmlauts(string text) => text switch
    {
        "ä" => "ae", "ö" => "oe", "ü" => "ue", "Ä" => "Ae", "Ö" => "Oe",
        "Ü" => "Ue", "ß" => "ss", "ẞ" => "SS", _ => text,
    };

    /// <summary>Removes diacritics: a single Latin-1 Supplement or Latin Extended-A
    /// letter maps through LatinBase or a table of stroked letters; other text is
    /// NFD-decomposed and its combining marks dropped.</summary>
    private static string RemoveMarks(string text)
    {
        // A '.' in LatinBase sends the letter on to the stroke table and then to NFD.
        if (text.Length == 1)
        {
            char chr = text[0];
            if (chr >= '\u00C0' && chr <= '\u017F')
            {
                // LatinBase is indexed from U+00C0.
                string marks = LatinBase[(chr - 0xC0)..(chr - 0xC0 + 1)];
                if (marks != ".") return marks;
            }
            switch (chr) // letters that NFD does not decompose
            {
                case '\u00D8': return "O"; case '\u00F8': return "o";
                case '\u0141': return "L"; case '\u0142': return "l";
                case '\u00D0' or '\u0110': return "D";
                case '\u00F0' or '\u0111': return "d";
                case '\u0126': return "H"; case '\u0127': return "h";
                case '\u0131': return "i"; case '\u0166': return "T"; case '\u0167': return "t";
                case '\u00C6': return "AE"; case '\u00E6': return "ae";
                case '\u0152': return "OE"; case '\u0153': return "oe";
            }
        }
        // For longer text and unlisted letters, NFD splits base and marks, and only the marks are
        // left out.
        string decomposed = UnicodeNormalization.NormalizeD(text);
        var builder = new StringBuilder(decomposed.Length);
        foreach (char chr in decomposed)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(chr);
            if (category is not(UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark))
                builder.Append(chr);
        }
        return builder.ToString();
    }

    /// <summary>Compatibility forms before folding: ligatures (U+FB00–FB06) expand via
    /// LineBuilder, fullwidth ASCII (U+FF01–FF5E) maps to ASCII, and all other text
    /// goes through NFKC.</summary>
    private static string Compatibility(string text)
    {
        // Only single characters take these shortcuts; longer text goes straight to NFKC.
        if (text.Length == 1)
        {
            char chr = text[0];
            if (chr >= 0xFB00 && chr <= 0xFB06) return LineBuilder.ExpandLigatures(text);
            // Fullwidth forms sit 0xFEE0 above ASCII: U+FF21 → 0x41, 'A'.
            if (chr >= '\uFF01' && chr <= '\uFF5E') return ((char)(chr - 0xFF00 + 0x20)).ToString();
        }
        return UnicodeNormalization.NormalizeKC(text);
    }
}
