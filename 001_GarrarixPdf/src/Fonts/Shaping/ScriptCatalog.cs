using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Fonts.Shaping;

/// <summary>
/// Classifies code points into scripts and decides which specialised shaping
/// plugin, if any, a code point's script calls for.
/// </summary>
internal static class ScriptCatalog
{
    /// <summary>
    /// The script of <paramref name="codePoint"/>, or <see cref="ShapingScript.None"/>
    /// when it has none.
    /// </summary>
    public static ShapingScript Of(int codePoint)
    {
        // Everything below 'A' (digits, spaces, punctuation, controls) has no script, so the table
        // search is skipped for it.
        if (codePoint < 0x41)
            return ShapingScript.None;

        // The binary search relies on ScriptStarts being sorted and non-overlapping, with
        // ScriptEnds and ScriptValues the same length and index-aligned with it.
        ReadOnlySpan<int> starts = ShapingTables.ScriptStarts;

        // Binary-search the ranges' sorted starting points.
        int lo = 0, hi = starts.Length - 1;
        while (lo <= hi)
        {
            // The unsigned shift keeps the midpoint correct even if lo + hi wraps past
            // int.MaxValue.
            int middle = (lo + hi) >>> 1;

            // Ends are inclusive: a code point equal to ScriptEnds[middle] still belongs to that
            // range.
            if (codePoint < starts[middle])
                hi = middle - 1;
            else if (codePoint > ShapingTables.ScriptEnds[middle])
                lo = middle + 1;
            else
                return (ShapingScript)ShapingTables.ScriptValues[middle];
        }

        // Code points in gaps between ranges, or past the last one, have no script.
        return ShapingScript.None;
    }

    /// <summary>
    /// Whether text in <paramref name="script"/> is shaped by one of the
    /// specialised plugins, which is what triggers their code paths.
    /// </summary>
    public static bool NeedsPlugin(ShapingScript script)
        => (int)script is >= 21 and < 94;

    /// <summary>
    /// Whether <paramref name="script"/> is one of the complex scripts, from Hebrew
    /// through Sogdian.
    /// </summary>
    public static bool IsComplex(ShapingScript script)
        => script is >= ShapingScript.Hebrew and <= ShapingScript.Sogdian;

    /// <summary>
    /// The plugin that shapes <paramref name="script"/>.
    /// </summary>
    public static ShapingProfile Profile(ShapingScript script) => Profile(script, vertical: false);

    /// <summary>
    /// The plugin that shapes <paramref name="script"/>, accounting for whether the line
    /// is laid out top-to-bottom.
    /// </summary>
    /// <remarks>
    /// Arabic and Syriac fall back to the default profile when the flow is vertical.
    /// </remarks>
    public static ShapingProfile Profile(ShapingScript script, bool vertical)
        => script switch
        {
            ShapingScript.Arabic or ShapingScript.Syriac when vertical => ShapingProfile.Default,
            ShapingScript.Arabic or ShapingScript.Syriac                => ShapingProfile.Arabic,
            ShapingScript.Hebrew                => ShapingProfile.Hebrew,
            ShapingScript.Thai or ShapingScript.Lao => ShapingProfile.Thai,
            >= ShapingScript.Mandaic and <= ShapingScript.Sogdian => ShapingProfile.Arabic,
            _                                    => ShapingProfile.Default,
        };

    /// <summary>
    /// Whether a script is written right to left.
    /// </summary>
    public static bool IsRightToLeft(ShapingScript script)
        => script is ShapingScript.Arabic or ShapingScript.Hebrew
            or ShapingScript.Syriac
            or ShapingScript.Mandaic or ShapingScript.Nko
            or ShapingScript.Manichaean or ShapingScript.PsalterPahlavi
            or ShapingScript.Adlam or ShapingScript.HanifiRohingya
            or ShapingScript.Chorasmian or ShapingScript.OldUyghur
            or ShapingScript.Sogdian;

    /// <summary>
    /// The OpenType script tag for a script (<c>DFLT</c> when not applicable).
    /// </summary>
    public static uint Tag(ShapingScript script) => script switch
    {
        ShapingScript.Latin             => BigEndian.TagFromString("latn"),
        ShapingScript.Greek             => BigEndian.TagFromString("grek"),
        ShapingScript.Cyrillic          => BigEndian.TagFromString("cyrl"),
        ShapingScript.Hebrew            => BigEndian.TagFromString("hebr"),
        ShapingScript.Arabic            => BigEndian.TagFromString("arab"),
        ShapingScript.Syriac            => BigEndian.TagFromString("syrc"),
        ShapingScript.Thai              => BigEndian.TagFromString("thai"),
        ShapingScript.Lao               => BigEndian.TagFromString("lao "),
        ShapingScript.Mandaic           => BigEndian.TagFromString("mand"),
        ShapingScript.Nko               => BigEndian.TagFromString("nko "),
        ShapingScript.Manichaean        => BigEndian.TagFromString("mani"),
        ShapingScript.PsalterPahlavi    => BigEndian.TagFromString("phlp"),
        ShapingScript.Adlam             => BigEndian.TagFromString("adlm"),
        ShapingScript.HanifiRohingya    => BigEndian.TagFromString("rohg"),
        ShapingScript.Chorasmian        => BigEndian.TagFromString("chrs"),
        ShapingScript.OldUyghur         => BigEndian.TagFromString("ougr"),
        ShapingScript.Sogdian           => BigEndian.TagFromString("sogd"),
        _                                => BigEndian.TagFromString("DFLT"),
    };

    /// <summary>Resolves a script from its ISO tag, or <see cref="ShapingScript.None"/>.</summary>
    public static ShapingScript FromName(string name) => name.Trim().ToUpperInvariant() switch
    {
        "LATN" => ShapingScript.Latin,
        "GREK" => ShapingScript.Greek,
        "CYRL" => ShapingScript.Cyrillic,
        "HEBR" => ShapingScript.Hebrew,
        "ARAB" => ShapingScript.Arabic,
        "SYRC" => ShapingScript.Syriac,
        "THAI" => ShapingScript.Thai,
        "LAOO" or "LAO" => ShapingScript.Lao,
        "MAND" => ShapingScript.Mandaic,
        "NKOO" or "NKO" => ShapingScript.Nko,
        "MANI" => ShapingScript.Manichaean,
        "PHLP" => ShapingScript.PsalterPahlavi,
        "ADLM" => ShapingScript.Adlam,
        "ROHG" => ShapingScript.HanifiRohingya,
        "CHRS" => ShapingScript.Chorasmian,
        "OUGR" => ShapingScript.OldUyghur,
        "SOGD" => ShapingScript.Sogdian,
        _ => ShapingScript.None,
    };

    /// <summary>
    /// Locates the first range of text whose script is served by a specialised
    /// plugin, returning its offset and length, or <c>-1</c> when nothing
    /// qualifies.
    /// </summary>
    /// <remarks>
    /// It isolates a <i>contiguous run of one script</i>, not a single code
    /// point: code points without a script of their own stay inside the run.
    /// </remarks>
    public static int FindPluginScript(ReadOnlySpan<char> text, out ShapingScript script, out int length)
    {
        script = ShapingScript.None;
        length = 0;

        int i = 0;
        while (i < text.Length)
        {
            int start = i;
            int codePoint = CodePoint(text, ref i);
            if (codePoint < 0x700)
                continue;

            ShapingScript candidate = ScriptCatalog.Of(codePoint);
            if (!ScriptCatalog.NeedsPlugin(candidate))
                continue;

            // Running on past a code point without a script rather than stopping there.
            script = candidate;
            // The run already holds the first code point; end only moves past code points that
            // match it or have no script, so trailing spaces and punctuation are included.
            int end = i;
            while (end < text.Length)
            {
                int probe = end;
                ShapingScript next = Of(CodePoint(text, ref probe));
                if (next != candidate && next != ShapingScript.None)
                    break;

                // end advances only after the probe is accepted, so the code point that ends the
                // run stays outside it.
                end = probe;
            }

            // Length is in UTF-16 units, so a surrogate pair counts as 2. For example, start 3 and
            // end 7 give length 4.
            length = end - start;
            return start;
        }

        // With nothing found, script stays None and length stays 0.
        return -1;
    }

    /// <summary>
    /// Whether the text holds a code point from <c>U+0590</c> up that belongs to a
    /// complex script or is strongly right to left.
    /// </summary>
    public static bool HasComplexScript(ReadOnlySpan<char> text)
    {
        int i = 0;
        while (i < text.Length)
        {
            int codePoint = CodePoint(text, ref i);

            // The cheap range check runs first, so the table search and bidi lookup happen only
            // from U+0590 up.
            if (codePoint >= 0x590
                && (IsComplex(ScriptCatalog.Of(codePoint))
                    || UnicodeProperties.GetBidiClass(codePoint) is BidiClass.RightToLeft
                        or BidiClass.ArabicLetter))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decodes the code point starting at <paramref name="i"/> and advances past it.
    /// </summary>
    public static int CodePoint(ReadOnlySpan<char> text, ref int i)
    {
        // The caller must keep i below text.Length, or the indexer throws.
        char high = text[i++];

        // A high surrogate forms a pair only when a low surrogate follows inside the span; at the
        // end of the text it counts as a lone unit.
        if (char.IsHighSurrogate(high) && i < text.Length && char.IsLowSurrogate(text[i]))
            return char.ConvertToUtf32(high, text[i++]);

        // A lone surrogate is not a character; treat it as its own (unmapped) unit.
        return char.IsSurrogate(high) ? 0xFFFD : high;
    }

    /// <summary>
    /// Splits text into maximal runs of one script, L2-reordered for display.
    /// </summary>
    /// <remarks>
    /// Code points without a script of their own take the script of the text before
    /// them, or at the start of the text the first script that appears.
    /// </remarks>
    public static List<ScriptRun> Split(ReadOnlySpan<char> text, TextDirection direction)
    {
        // There is one level per UTF-16 unit, so levels are indexed by char offset, not by code
        // point.
        byte[] levels = new byte[text.Length];
        BidiAlgorithm.ResolveLevels(text, levels, direction);

        List<ScriptRun> runs = new();

        // Starting from the first script found lets leading characters with no script join the
        // first real run, not form a None run.
        ShapingScript script = FirstScript(text);

        int runStart = 0;
        ShapingScript runScript = script;

        int pos = 0;
        while (pos < text.Length)
        {
            int start = pos;
            ShapingScript next = Of(CodePoint(text, ref pos));
            if (next != ShapingScript.None)
                script = next;

            // The start > 0 guard stops an empty run from being emitted at offset 0. A run breaks
            // on a change of script or of level.
            if (start > 0 && (script != runScript || levels[start] != levels[runStart]))
            {
                runs.Add(new ScriptRun(runStart, start - runStart, runScript, levels[runStart]));
                runStart = start;
                runScript = script;
            }
        }

        // Empty text yields an empty list.
        if (text.Length > 0)
            runs.Add(new ScriptRun(runStart, text.Length - runStart, runScript, levels[runStart]));

        return ReorderRuns(runs);
    }

    /// <summary>
    /// The first script that appears in the text, or <see cref="ShapingScript.None"/>.
    /// </summary>
    private static ShapingScript FirstScript(ReadOnlySpan<char> text)
    {
        int i = 0;
        while (i < text.Length)
        {
            ShapingScript script = Of(CodePoint(text, ref i));
            if (script != ShapingScript.None)
                return script;
        }

        return ShapingScript.None;
    }

    /// <summary>
    /// Applies UAX #9 rule L2 to the runs for display: from the highest level in
    /// the line down to the lowest odd level, each maximal series of runs at that
    /// level or higher is reversed. Runs themselves are left unreversed, since
    /// each one is already in its own reading order.
    /// </summary>
    private static List<ScriptRun> ReorderRuns(List<ScriptRun> runs)
    {
        byte highest = 0;
        // With no odd level, lowestOdd stays 255 and the loop below does not run, so a wholly
        // left-to-right line keeps its logical order.
        byte lowestOdd = 255;
        foreach (ScriptRun run in runs)
        {
            highest = Math.Max(highest, run.Level);
            if ((run.Level & 1) == 1)
                lowestOdd = Math.Min(lowestOdd, run.Level);
        }

        // Example: runs at levels A0 B1 C1 D2. Level 2 reverses [D] alone. Level 1 reverses B C D.
        // The display order is A D C B.
        for (int level = highest; level >= lowestOdd && level > 0; level--)
        {
            int i = 0;
            while (i < runs.Count)
            {
                if (runs[i].Level < level)
                {
                    i++;
                    continue;
                }

                int end = i;
                while (end < runs.Count && runs[end].Level >= level)
                    end++;

                // The list is reordered in place, and the same instance is returned to the caller.
                runs.Reverse(i, end - i);
                i = end;
            }
        }

        return runs;
    }
}

/// <summary>A contiguous span of text written in one script.</summary>
/// <param name="Start">Offset of the first character.</param>
/// <param name="Length">Number of characters, including any attached combining marks.</param>
/// <param name="Script">The run's script.</param>
/// <param name="Level">The run's UAX #9 embedding level — odd for right-to-left text.</param>
internal readonly record struct ScriptRun(int Start, int Length, ShapingScript Script, byte Level)
{
    /// <summary>Whether the run is written right to left.</summary>
    public bool RightToLeft => (Level & 1) == 1;
}
