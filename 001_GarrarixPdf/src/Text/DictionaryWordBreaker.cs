using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Garrarix.Pdf.Text;

/// <summary>Cuts runs of characters that are written without spaces into words, with a list of
/// words.
/// <para>The scripts of South-East Asia run their words one against the next: Thai, Lao,
/// Myanmar and Khmer. A paragraph in one of them is a single word for this engine, which
/// cannot break a word and so cannot fit it into a line (<see cref="WordBreaker"/>). This one
/// keeps that word and gives it back in pieces.</para>
/// <para>The pieces are searched with a graph search of minimum cost over the positions of the
/// text: the fewest pieces that are not in the list first, then the fewest words.</para></summary>
public sealed class DictionaryWordBreaker : IWordBreaker
{
    /// <summary>The runtime switch that leaves the embedded word lists out of a build.</summary>
    internal const string SwitchName = "Garrarix.Pdf.WordBreakDictionaries";

    internal const string ResourceName = "Garrarix.Pdf.Text.WordBreaks.bin";

    // the first bytes of the format of the word lists inside the resource
    internal static ReadOnlySpan<byte> Magic => "AZWBRK01"u8;

    // the longest word the format of the word lists holds
    const int MaxStackRun = 256;

    /// <summary>
    /// All words end to end, in ordinal order, without duplicates or separators.
    /// </summary>
    readonly char[] _chars;

    // the word k is the range of positions _starts[k] to _starts[k + 1] inside the characters
    readonly int[] _starts;

    /// <summary>
    /// The arrays are used as given; they must come from Pack or Parse, which produce them sorted.
    /// </summary>
    DictionaryWordBreaker (char[] chars, int[] starts)
    {
        _chars = chars;
        _starts = starts;
    }

    /// <param name="words">The words of the list, in any order and with duplicates.</param>
    public DictionaryWordBreaker (IEnumerable<string> words)
    {
        ArgumentNullException.ThrowIfNull(words);
        var list = new List<string>();
        foreach (var word in words)
        {
            ArgumentNullException.ThrowIfNull(word, nameof(words));
            // Empty words are dropped; a word of no length would give AddWords no edge.
            if (word.Length > 0) list.Add(word);
        }
        (_chars, _starts) = Pack(list);
    }

    /// <summary>The word lists of Thai, Lao, Myanmar and Khmer.</summary>
    /// <exception cref="NotSupportedException">The word lists were left out of this build with
    /// the switch <c>Garrarix.Pdf.WordBreakDictionaries</c>.</exception>
    public static DictionaryWordBreaker SoutheastAsian
    {
        get
        {
            if (!IsSupported)
                throw new NotSupportedException("The Thai, Lao, Myanmar and Khmer word lists are not part of this build: the switch " + SwitchName + " turns them off.");
            // The first access parses the resource. If that throws, the type initializer of
            // EmbeddedData has failed, and every later access throws TypeInitializationException.
            return EmbeddedData.Value;
        }
    }

    /// <summary>
    /// Without the switch the lists are in. The attribute lets trimming treat the property as a
    /// constant.
    /// </summary>
    [FeatureSwitchDefinition(SwitchName)]
    internal static bool IsSupported => !AppContext.TryGetSwitch(SwitchName, out var isSupported) || isSupported;

    // <inheritdoc />
    public int Count => _starts.Length - 1;

    // <inheritdoc />
    public bool Contains (ReadOnlySpan<char> word)
    {
        if (word.IsEmpty) return false; // a word is at least one character
        var lo = 0;
        var hi = Count;
        while (lo < hi)
        {
            // The unsigned shift gives the right midpoint even when lo + hi overflows int.
            var mid = (lo + hi) >>> 1;
            // An ordinal comparison, matching the sort in Pack, which the binary search needs.
            var order = Word(mid).SequenceCompareTo(word);
            if (order == 0) return true;
            if (order < 0) lo = mid + 1;
            else hi = mid;
        }
        return false;
    }

    /// <summary>The breaker of the words of this one plus those of <paramref name="words"/>.</summary>
    public DictionaryWordBreaker With (IEnumerable<string> words)
    {
        ArgumentNullException.ThrowIfNull(words);
        // This breaker stays unchanged: its words are copied out and packed again with the new
        // ones.
        var list = new List<string>(Count + 16);
        for (var i = 0; i < Count; i++) list.Add(new string(Word(i)));
        foreach (var word in words)
        {
            ArgumentNullException.ThrowIfNull(word, nameof(words));
            if (word.Length > 0) list.Add(word);
        }
        var (chars, starts) = Pack(list);
        return new DictionaryWordBreaker(chars, starts);
    }

    /// <summary>
    /// Cuts the run into the pieces of least cost: the fewest pieces that are not in the list
    /// first, then the fewest words. A stretch of characters found in no word is one piece.
    /// </summary>
    /// <param name="text">The run, in a single script.</param>
    /// <param name="breaks">Receives the boundaries inside the run, in ascending order.</param>
    /// <returns>The number of boundaries written.</returns>
    public int FindWordBreaks (ReadOnlySpan<char> text, Span<int> breaks)
    {
        var n = text.Length;
        if (n < 2) return 0;
        var size = n + 1;
        Span<int> unknown = size <= MaxStackRun ? stackalloc int[size] : new int[size];
        Span<int> words = size <= MaxStackRun ? stackalloc int[size] : new int[size];
        Span<int> from = size <= MaxStackRun ? stackalloc int[size] : new int[size];
        Span<int> known = size <= MaxStackRun ? stackalloc int[size] : new int[size];
        unknown.Fill(int.MaxValue);
        words.Fill(int.MaxValue);
        unknown[0] = 0;
        words[0] = 0;
        known[0] = 1;
        for (var i = 0; i < n; i++)
        {
            if (unknown[i] == int.MaxValue) continue; // no path reaches here
            AddWords(text, i, unknown, words, from, known);
            // The unknown edge runs to the next place a cut may fall. A piece that goes on an
            // unknown piece before it lengthens that piece rather than adding another.
            var j = i + 1;
            while (j < n && !IsBoundary(text, j)) j++;
            if (i > 0 && known[i] == 0)
                Relax(j, unknown[i], words[i], start: from[i], isKnown: false, unknown, words, from, known);
            else
                Relax(j, unknown[i] + 1, words[i] + 1, start: i, isKnown: false, unknown, words, from, known);
        }
        // The path is walked back from the end; its positions, less the two ends, are the breaks.
        var count = 0;
        for (var at = from[n]; at > 0; at = from[at]) count++;
        var k = count;
        for (var at = from[n]; at > 0; at = from[at]) breaks[--k] = at;
        return count;
    }

    // relaxes the edges from position i along every word of the list that the text continues
    // with: the words are sorted, so those that share a prefix are one range, narrowed one
    // character at a time
    void AddWords (ReadOnlySpan<char> text, int i, Span<int> unknown, Span<int> words, Span<int> from, Span<int> known)
    {
        var lo = 0;
        var hi = Count;
        for (var depth = 0; lo < hi; depth++)
        {
            // lo..hi holds the words that begin with text[i .. i + depth]. In ordinal order a word
            // of exactly depth characters sorts first and, as duplicates are removed, is the only
            // one.
            if (WordLength(lo) == depth) // a word ends here
            {
                var j = i + depth; // the word is chars[i .. j]
                // depth > 0 keeps an empty word from Parse from adding an edge from i to itself;
                // IsBoundary keeps the cut out of a cluster.
                if (depth > 0 && IsBoundary(text, j))
                    Relax(j, unknown[i], words[i] + 1, start: i, isKnown: true, unknown, words, from, known);
                // The words left in the range are all longer than depth, so LowerBound can read
                // their character at depth.
                ++lo;
            }
            if (i + depth >= text.Length || lo >= hi) break;
            var c = text[i + depth];
            var below = LowerBound(lo, hi, depth, c);
            // c + 1 wraps to 0 at char.MaxValue; with past the bound becomes the end of the range.
            hi = LowerBound(below, hi, depth, (char)(c + 1), past: c == char.MaxValue);
            lo = below;
        }
    }

    static void Relax (int j, int unknownCount, int wordCount, int start, bool isKnown, Span<int> unknown, Span<int> words, Span<int> from, Span<int> known)
    {
        // Fewer unknown pieces always win, and only then fewer words: 0 unknown with 3 words beats
        // 1 unknown with 1 word.
        if (unknownCount < unknown[j] || (unknownCount == unknown[j] && wordCount < words[j]))
        {
            unknown[j] = unknownCount;
            words[j] = wordCount;
            from[j] = start;
            known[j] = isKnown ? (byte)1 : (byte)0;
        }
    }

    // the first word in lo .. hi whose character at depth is not below c
    int LowerBound (int lo, int hi, int depth, char c, bool past = false)
    {
        if (past) return hi; // every character is lower
        while (lo < hi)
        {
            var mid = (lo + hi) >>> 1;
            if (_chars[_starts[mid] + depth] < c) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    ReadOnlySpan<char> Word (int k) => _chars.AsSpan(_starts[k], _starts[k + 1] - _starts[k]);

    int WordLength (int k) => _starts[k + 1] - _starts[k];

    // no cut before a joiner, after the zero width joiner, inside a surrogate pair, after a
    // vowel written before its consonant or a stacking sign, before a following vowel or a
    // repetition mark, and before a combining mark
    internal static bool IsBoundary (ReadOnlySpan<char> text, int j)
    {
        if (j <= 0 || j >= text.Length) return true;
        var next = text[j];
        var before = text[j - 1];
        if (next is '\u200C' or '\u200D' || before == '\u200D')
            return false;
        if (char.IsSurrogate(next) && char.IsLowSurrogate(next))
            return false;
        // the Thai and Lao vowels written before their consonant, the Myanmar virama and the Khmer coeng
        if (before is >= '\u0E40' and <= '\u0E44' or >= '\u0EC0' and <= '\u0EC4' or '\u1039' or '\u17D2')
            return false;
        // the Thai and Lao vowels that follow their consonant and the repetition marks
        if (next is '\u0E30' or '\u0E32' or '\u0E33' or '\u0E45' or '\u0E46' or '\u0EB0' or '\u0EB2' or '\u0EB3' or '\u0EC6' or '\u17D7')
            return false;
        return char.GetUnicodeCategory(next) is not (
            UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.EnclosingMark);
    }

    // the characters in one sequence, sorted, and the offsets of the words in it
    static (char[], int[]) Pack (List<string> words)
    {
        // Sorts the given list in place; Contains and AddWords search by this ordinal order.
        words.Sort(StringComparer.Ordinal);
        var length = 0;
        var distinct = 0;
        for (var i = 0; i < words.Count; i++)
        {
            // After the sort duplicates are neighbours. Both passes skip them alike, so the arrays
            // have the exact size: b, a, b gives chars "ab" and starts 0, 1, 2.
            if (i > 0 && string.Equals(words[i], words[i - 1], StringComparison.Ordinal)) continue;
            length += words[i].Length;
            distinct++;
        }
        var chars = new char[length];
        var starts = new int[distinct + 1];
        var at = 0;
        var k = 0;
        for (var i = 0; i < words.Count; i++)
        {
            if (i > 0 && string.Equals(words[i], words[i - 1], StringComparison.Ordinal)) continue;
            starts[k++] = at;
            words[i].CopyTo(chars.AsSpan(at));
            at += words[i].Length;
        }
        // The closing offset ends the last word; an empty list gives starts of just 0 and a Count
        // of 0.
        starts[k] = at;
        return (chars, starts);
    }

    // reads the word lists of the resource, and checks that the words are in ordinal order:
    // the search rests on it
    internal static DictionaryWordBreaker Parse (ReadOnlySpan<byte> data)
    {
        // At least one byte must follow the magic: the count of scripts.
        if (!data.StartsWith(Magic) || data.Length <= Magic.Length)
            throw new InvalidDataException("The data are not word lists of this version.");

        var at = Magic.Length;
        var scripts = data[at++];
        var chars = new List<char>();
        var starts = new List<int>();

        // the counts of a script are inside the file, which an attacker controls
        Span<char> previous = new char[MaxStackRun];
        Span<char> current = new char[MaxStackRun];
        var previousLength = 0;

        for (var s = 0; s < scripts; s++)
        {
            // A script's header is a length byte, the tag, then 10 little-endian bytes: the first
            // code point of the block (2), the count of words (4) and the size of the block (4).
            if (at >= data.Length || at + 1 + data[at] + 10 > data.Length) throw Truncated();
            at += 1 + data[at]; // the tag, which is not needed here
            var blockFirst = BinaryPrimitives.ReadUInt16LittleEndian(data[at..]);
            var segments = BinaryPrimitives.ReadInt32LittleEndian(data[(at + 2)..]);
            var size = BinaryPrimitives.ReadInt32LittleEndian(data[(at + 6)..]);
            at += 10;
            if (segments < 0 || size < 0 || size > data.Length - at) throw Truncated();
            var block = data.Slice(at, size);
            at += size;

            var i = 0; // the segment
            var b = 0; // the byte
            for (var s0 = 0; s0 < segments; s0++)
            {
                // Each word is the first block[b] characters of the previous word plus block[b +
                // 1] new ones; the shared part cannot be longer than the previous word, whose
                // length i still holds.
                if (b + 2 > block.Length || block[b] > i || b + 2 + block[b + 1] > block.Length) throw Truncated();
                // current still holds the previous word, so setting i to the shared length keeps
                // that prefix: shared 3 and added 2 give a word of 5.
                i = block[b];
                var add = block[b + 1];
                // A word longer than the 256-character buffers throws here.
                if (i + add > current.Length) throw Truncated();
                b += 2;
                for (var k = 0; k < add; k++)
                {
                    var delta = block[b++];
                    // Each byte is an offset from blockFirst; 254 and 255 give the joiners, so
                    // offsets run 0 to 253.
                    current[i++] = delta switch
                    {
                        254 => '\u200C', // the zero width non joiner
                        255 => '\u200D', // the zero width joiner
                        _ => (char)(blockFirst + delta),
                    };
                }
                // previous carries across scripts, so the whole file must be in one ordinal order,
                // not each script alone.
                if (starts.Count > 0 && current[..i].SequenceCompareTo(previous[..previousLength]) < 0)
                    throw new InvalidDataException("The words of the word lists are not in ordinal order.");
                current[..i].CopyTo(previous);
                previousLength = i;
                starts.Add(chars.Count);
                chars.AddRange(current[..i]);
            }
        }
        starts.Add(chars.Count);
        return new DictionaryWordBreaker([.. chars], [.. starts]);
    }

    // the lists, built at first use
    static class EmbeddedData
    {
        public static readonly DictionaryWordBreaker Value = Parse(ReadEmbeddedBytes());
    }

    internal static byte[] ReadEmbeddedBytes ()
    {
        using var stream = typeof(DictionaryWordBreaker).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The word list resource is missing.");
        // The resource is zlib-compressed.
        using var zlib = new ZLibStream(stream, CompressionMode.Decompress);
        using var buffer = new MemoryStream();
        zlib.CopyTo(buffer);
        return buffer.ToArray();
    }

    static InvalidDataException Truncated () => new("The word lists are truncated.");
}
