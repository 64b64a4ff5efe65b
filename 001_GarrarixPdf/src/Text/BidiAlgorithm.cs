using System.Text;

namespace Garrarix.Pdf.Text;

/// <summary>
/// UAX#9 bidirectional algorithm entry points: embedding levels are resolved
/// paragraph by paragraph, and the line rule L1 is applied on top, so that
/// mixed right-to-left and left-to-right text is reordered correctly.
/// </summary>
public static class BidiAlgorithm
{
    /// <summary>
    /// The embedding-level ceiling (UAX#9 max_depth).
    /// </summary>
    public const int MaxDepth = 125;

    /// <summary>
    /// Resolves the embedding level of every Unicode scalar value in
    /// <paramref name="text"/>, writing one level per scalar value into
    /// <paramref name="levels"/> (two for a surrogate pair). The text is
    /// split at paragraph separators and each paragraph is resolved on its
    /// own; its paragraph level is inferred from its strong characters when
    /// <paramref name="direction"/> is <see cref="TextDirection.Auto"/>.
    /// </summary>
    /// <returns>
    /// The paragraph level of the first paragraph: 1 for right-to-left, 0 for
    /// left-to-right. Empty text yields 1 for
    /// <see cref="TextDirection.RightToLeft"/> and 0 otherwise.
    /// </returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="levels"/> is shorter than <paramref name="text"/>.
    /// </exception>
    public static int ResolveLevels(ReadOnlySpan<char> text, Span<byte> levels,
        TextDirection direction = TextDirection.Auto)
    {
        if (levels.Length < text.Length)
            throw new ArgumentException("The level buffer must be at least as long as the text.", nameof(levels));
        if (text.IsEmpty)
            return direction == TextDirection.RightToLeft ? 1 : 0;

        // One code point per Unicode scalar value (surrogate pairs merge):
        // class lookups are keyed on the scalar value, not on each UTF-16
        // code unit.
        var codePoints = new int[text.Length];
        var scalarCount = 0;
        for (var i = 0; i < text.Length;)
        {
            // A lone surrogate decodes to U+FFFD with one code unit consumed, so it keeps a level
            // of its own.
            Rune.DecodeFromUtf16(text[i..], out var rune, out var consumed);
            codePoints[scalarCount++] = rune.Value;
            i += consumed;
        }
        var scalarLevels = new byte[scalarCount];

        var resolved = ResolveCodePointLevels(codePoints.AsSpan(0, scalarCount), scalarLevels, direction);

        var write = 0;
        for (var i = 0; i < scalarCount; i++)
        {
            levels[write++] = scalarLevels[i];
            // A supplementary scalar spans two code units, and both get its level: 'a', a pair,
            // 'b' is three scalars and four levels.
            if (codePoints[i] > 0xFFFF)
                levels[write++] = scalarLevels[i];
        }
        return resolved;
    }

    /// <summary>
    /// Resolves a line's levels: the line is split after every <c>\n</c>,
    /// and each chunk is resolved on its own through
    /// <see cref="ResolveLevels(ReadOnlySpan{char}, Span{byte}, TextDirection)"/>
    /// with its own paragraph level inferred, then rule L1 is applied to it.
    /// </summary>
    /// <returns>
    /// One level per UTF-16 code unit in <paramref name="line"/> (both halves
    /// of a surrogate pair share a level).
    /// </returns>
    public static byte[] ResolveLevels(ReadOnlySpan<char> line)
    {
        if (line.IsEmpty)
            return [];

        var levels = new byte[line.Length];
        var chunkStart = 0;
        // Runs to i == line.Length so the last chunk is flushed. A line ending in '\n' leaves an
        // empty final chunk that writes no levels.
        for (var i = 0; i <= line.Length; i++)
        {
            if (i < line.Length && line[i] != '\n')
                continue;
            // '\n' is itself B, so it ends its own chunk — it can never lead one.
            var chunkEnd = i < line.Length ? i + 1 : i;
            // The chunk keeps its '\n', so "ab\ncd" resolves "ab\n" and "cd" separately.
            var chunk = line[chunkStart..chunkEnd];
            ResolveLevels(chunk, levels.AsSpan(chunkStart, chunk.Length));
            ApplyLineRules(chunk, levels.AsSpan(chunkStart, chunk.Length),
                (byte)(ParagraphLevels.FirstStrongLevel(chunk) & 1));
            chunkStart = chunkEnd;
        }
        return levels;
    }

    /// <summary>
    /// Rule L1 (UAX#9): segment and paragraph separators take the paragraph
    /// level, and so does any run of whitespace or explicit formatting
    /// characters that precedes a separator or ends the line. The scan runs
    /// backward from the end of <paramref name="line"/>; both halves of a
    /// surrogate pair receive the same level.
    /// </summary>
    internal static void ApplyLineRules(ReadOnlySpan<char> line, Span<byte> levels, byte paragraphLevel)
    {
        // True at the line end, so trailing whitespace and formatting characters take the
        // paragraph level.
        var resetAtIgnorables = true;
        for (var i = line.Length - 1; i >= 0; i--)
        {
            var c = line[i];
            // A low surrogate after a high one is classified by the pair's scalar value; a lone
            // surrogate by its own code unit.
            var value = char.IsLowSurrogate(c) && i > 0 && char.IsHighSurrogate(line[i - 1])
                ? char.ConvertToUtf32(line[i - 1], c)
                : c;
            switch (UnicodeProperties.GetBidiClass(value))
            {
                case BidiClass.B or BidiClass.S:
                    levels[i] = paragraphLevel;
                    resetAtIgnorables = true;
                    break;
                case BidiClass.BN or BidiClass.WS or BidiClass.LRE or BidiClass.LRO or BidiClass.RLE
                    or BidiClass.RLO or BidiClass.PDF or BidiClass.LRI or BidiClass.RLI or BidiClass.FSI or BidiClass.PDI:
                    // Whitespace and formatting characters are reset only while
                    // they trail the line or a separator.
                    if (resetAtIgnorables)
                        levels[i] = paragraphLevel;
                    break;
                default:
                    // Any other class stops the reset until the next separator to its left.
                    resetAtIgnorables = false;
                    break;
            }
            if (value > 0xFFFF)
            {
                // The level at the low half is copied to the high half, which is then skipped.
                levels[i - 1] = levels[i];
                i--;
            }
        }
    }

    /// <summary>
    /// The visual order of <paramref name="line"/> from its resolved <paramref name="levels"/>:
    /// rule L1 is applied, then rule L2 reverses every run at or above each level, from the
    /// highest level down to the lowest odd one. <paramref name="order"/> receives the logical
    /// index shown at each visual position.
    /// </summary>
    internal static void GetVisualOrder(ReadOnlySpan<char> line, Span<byte> levels, int paragraphLevel, Span<int> order)
    {
        ApplyLineRules(line, levels, (byte)paragraphLevel);
        byte highest = 0, lowestOdd = byte.MaxValue;
        for (var i = 0; i < line.Length; i++)
        {
            order[i] = i;
            highest = Math.Max(highest, levels[i]);
            if ((levels[i] & 1) == 1) lowestOdd = Math.Min(lowestOdd, levels[i]);
        }

        for (int level = highest; level >= lowestOdd && level > 0; level--)
        {
            for (var i = 0; i < line.Length;)
            {
                if (levels[order[i]] < level) { i++; continue; }
                var end = i;
                while (end < line.Length && levels[order[end]] >= level) end++;
                order[i..end].Reverse();
                i = end;
            }
        }
    }

    /// <summary>
    /// The per-code-point form of <see cref="ResolveLevels(ReadOnlySpan{char}, Span{byte}, TextDirection)"/>:
    /// the code points are split after each paragraph separator and every
    /// paragraph is resolved on its own, then rule L1 is applied to it.
    /// </summary>
    internal static int ResolveCodePointLevels(ReadOnlySpan<int> codePoints, Span<byte> levels, TextDirection direction)
    {
        // Overall paragraph level: the first paragraph's. With no code points
        // at all, the level follows the requested direction.
        var overallLevel = -1;
        var chunkStart = 0;
        for (var i = 0; i < codePoints.Length; i++)
        {
            // The last code point closes the final paragraph even when it is not B, so every code
            // point receives a level.
            if (UnicodeProperties.GetBidiClass(codePoints[i]) != BidiClass.B && i != codePoints.Length - 1)
                continue;
            var start = chunkStart;
            var resolved = new BidiParagraph(codePoints[start..(i + 1)], direction).Resolve(levels[start..(i + 1)]);
            // Rule L1, as ApplyLineRules gives it: separators, and the whitespace and formatting
            // characters before one or at the paragraph's end, take the paragraph level.
            for (int j = i, reset = 1; j >= start; j--)
            {
                var type = UnicodeProperties.GetBidiClass(codePoints[j]);
                if (type is BidiClass.B or BidiClass.S) reset = 1;
                else if (type is not (BidiClass.BN or BidiClass.WS or >= BidiClass.LRE)) reset = 0;
                if (reset == 1) levels[j] = (byte)resolved;
            }
            // Only the first paragraph's level is returned.
            if (overallLevel < 0)
                overallLevel = resolved;
            chunkStart = i + 1;
        }
        // The fallback is reached only with no code points at all.
        return overallLevel >= 0
            ? overallLevel
            : direction == TextDirection.RightToLeft ? 1 : 0;
    }
}
