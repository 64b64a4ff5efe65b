using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// Per-paragraph bidi resolution for field text (UAX #9): resolves embedding
/// levels, splits a range into single-direction runs in visual order, and
/// draws reversed runs with Bidi_Mirrored code points substituted by their
/// mirroring counterpart.
/// </summary>
/// <remarks>
/// Input is ONE hard-break-free paragraph.
/// </remarks>
internal sealed class FieldBidi
{
    private readonly byte[]? _levels; // null → paragraph is pure LTR, single run as-is

    private FieldBidi(byte[]? levels, byte paragraphLevel)
    {
        _levels = levels;
        ParagraphLevel = paragraphLevel;
    }

    /// <summary>The resolved paragraph embedding level (0 for a pure LTR
    /// paragraph).</summary>
    public byte ParagraphLevel { get; }

    /// <summary>Odd ParagraphLevel — right-to-left string writing direction.</summary>
    public bool RightToLeft => (ParagraphLevel & 1) == 1;

    /// <summary>False when no bidi machinery ran (pure LTR paragraph); callers
    /// then draw the string unmodified.</summary>
    public bool Reorders => _levels is not null;

    /// <summary>
    /// Resolves the paragraph's levels over the WHOLE paragraph, with the
    /// paragraph direction detected automatically.
    /// </summary>
    public static FieldBidi Resolve(string paragraph)
    {
        // With no strong right-to-left class or RTL control, levels stay null and Runs returns the
        // whole range as one unreversed run.
        if (!NeedsReordering(paragraph)) return new FieldBidi(null, 0);
        var levels = new byte[paragraph.Length];
        // There is one level per UTF-16 char, indexed like the paragraph string.
        int paragraphLevel = BidiAlgorithm.ResolveLevels(paragraph, levels, TextDirection.Auto);
        return new FieldBidi(levels, (byte)paragraphLevel);
    }

    /// <summary>
    /// Splits a Resolve-d paragraph's <c>[start, start+length)</c> range into
    /// maximal same-level runs, after applying the line rules to a copy of the
    /// range's levels, then reorders the runs (L2): from the highest level
    /// down to the lowest odd level, every maximal sequence of runs at or
    /// above that level is reversed.
    /// </summary>
    public List<(int Start, int Length, bool Reversed)> Runs(string paragraph, int start, int length)
    {
        var runs = new List<(int Start, int Length, bool Reversed)>();
        if (length == 0) return runs;
        if (_levels is null)
        {
            runs.Add((start, length, false));
            return runs;
        }
        // Line rules work on a copy, so the paragraph-wide levels stay intact for the other ranges
        // of the same paragraph.
        var active = _levels.AsSpan(start, length).ToArray();
        BidiAlgorithm.ApplyLineRules(paragraph.AsSpan(start, length), active, ParagraphLevel);
        var runLevels = new List<byte>();
        int runStart = 0;
        // The check at i == length closes the last run.
        for (int i = 1; i <= length; i++)
            if (i == length || active[i] != active[runStart])
            {
                runs.Add((start + runStart, i - runStart, (active[runStart] & 1) == 1));
                runLevels.Add(active[runStart]);
                runStart = i;
            }
        byte maxLevel = 0, lowestOdd = 255;
        foreach (byte level in runLevels)
        {
            if (level > maxLevel) maxLevel = level;
            if ((level & 1) == 1 && level < lowestOdd) lowestOdd = level;
        }
        // The lowest odd level starts at 255, so with no odd run nothing is reversed. For run
        // levels 0,1,2: pass 2 reverses the level-2 run, then pass 1 reverses every stretch at
        // level 1 or above.
        for (int lvl = maxLevel; lvl >= lowestOdd && lvl > 0; lvl--)
        {
            int i = 0;
            while (i < runs.Count)
            {
                if (runLevels[i] < lvl) { i++; continue; }
                int j = i;
                while (j < runs.Count && runLevels[j] >= lvl) j++;
                runs.Reverse(i, j - i);
                // runLevels is reversed in step with runs so that index i still describes the same
                // run.
                runLevels.Reverse(i, j - i);
                i = j;
            }
        }
        return runs;
    }

    /// <summary>The run's visual string: reversed by base character (each base
    /// keeps its trailing combining marks), each Bidi_Mirrored base substituted
    /// with its mirroring counterpart when the font can draw it.
    /// </summary>
    public static string Visual(ReadOnlySpan<char> run, IFieldFont font)
    {
        var sb = new System.Text.StringBuilder(run.Length);
        for (int i = run.Length; i > 0;)
        {
            int end = i;
            // Step back one code point, treating a surrogate pair as two chars, and keep going
            // while it is a combining mark. The base therefore stays ahead of its marks in the
            // output. If a run starts with a mark, that mark is treated as the base.
            while (i > 0) { i -= i >= 2 && char.IsLowSurrogate(run[i - 1]) && char.IsHighSurrogate(run[i - 2]) ? 2 : 1; if (!IsMark(FormCos.CodePointAt(run, i))) break; }
            int cp = FormCos.CodePointAt(run, i);
            int mirror = UnicodeProperties.GetMirror(cp);
            int seqLength = FormCos.CodePointLength(run, i);
            // The mirrored character is used only when FirstMissing finds nothing missing in it.
            // The base's marks are then appended after the mirror.
            if (mirror != cp && font.FirstMissing(char.ConvertFromUtf32(mirror).AsSpan()) is null)
                sb.Append(char.ConvertFromUtf32(mirror)).Append(run[(i + seqLength)..end]);
            else
                sb.Append(run[i..end]);
        }
        return sb.ToString();
    }

    /// <summary>True when the text holds a code point at or above U+0590 whose
    /// bidi class is R, AL, RLE, RLO, RLI or FSI; otherwise the text is drawn
    /// as plain left-to-right.</summary>
    private static bool NeedsReordering(string text)
    {
        for (int i = 0; i < text.Length; i += FormCos.CodePointLength(text, i))
        {
            int cp = FormCos.CodePointAt(text, i);
            // Code points below U+0590 skip the bidi-class lookup. LRE, LRO and LRI alone do not
            // trigger reordering.
            if (cp >= 0x590 && UnicodeProperties.GetBidiClass(cp) is BidiClass.R or BidiClass.AL or BidiClass.RLE or BidiClass.RLO or BidiClass.RLI or BidiClass.FSI) return true;
        }
        return false;
    }

    /// <summary>Gc ∈ {Mn, Mc, Me} — the combining-mark set kept with its base
    /// character.</summary>
    private static bool IsMark(int codePoint)
    {
        var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(codePoint);
        return category is System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.SpacingCombiningMark
            or System.Globalization.UnicodeCategory.EnclosingMark;
    }
}
