// UAX #14 line breaking over the Line_Break and East Asian Width properties.
// The pair rules follow the numbered rules of the standard.

namespace Garrarix.Pdf.Text;

using System.Text;
using Garrarix.Pdf.Text.Unicode;

/// <summary>UAX #14 line breaking.</summary>
public static partial class LineBreaker
{
    /// <summary>Longest paragraph text that is classified on the stack rather than the heap.</summary>
    private const int MaxStackLength = 256;

    /// <summary>
    /// Flag bit in the classification word marking a dotted circle (U+25CC), which the Aksara
    /// rules treat like a consonant.
    /// </summary>
    private const int DottedCircleFlag = 0x10000;

    /// <summary>
    /// Flag bit in the classification word marking a hyphen (U+2010).
    /// </summary>
    private const int HyphenFlag = 0x20000;

    /// <summary>
    /// Flag bit in the classification word marking a combining mark or zero width joiner that
    /// rule LB9 has absorbed into its base. Such a unit is a neighbour of nothing, and the rules
    /// read through it to the base.
    /// </summary>
    private const int AbsorbedFlag = 0x40000;

    /// <summary>Finds the break opportunities of <paramref name="text"/>.</summary>
    /// <param name="text">The text to break.</param>
    /// <returns>One entry per code unit.</returns>
    public static BreakOpportunity[] FindBreaks(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The array holds one entry per UTF-16 code unit, not per rune, so a surrogate pair has
        // two entries.
        var results = new BreakOpportunity[text.Length];
        FindBreaks(text.AsSpan(), results);
        return results;
    }

    /// <summary>Finds the break opportunities of <paramref name="text"/>.</summary>
    /// <param name="text">The text to break.</param>
    /// <param name="results">
    /// Receives one entry per code unit: the opportunity after that unit. The last unit of the
    /// text gets a mandatory break (LB3), and the first unit of a surrogate pair never breaks.
    /// </param>
    public static void FindBreaks(ReadOnlySpan<char> text, Span<BreakOpportunity> results)
    {
        if (results.Length < text.Length)
        {
            throw new ArgumentException("The results need one entry per code unit of the text.", nameof(results));
        }
        results[..text.Length].Clear();
        if (text.IsEmpty)
        {
            return;
        }
        var length = text.Length;
        var pooled = length > MaxStackLength;
        Span<int> props = pooled ? new int[length] : stackalloc int[length];
        Span<int> ends = pooled ? new int[length] : stackalloc int[length];
        Span<byte> original = pooled ? new byte[length] : stackalloc byte[length];
        Span<byte> effective = pooled ? new byte[length] : stackalloc byte[length];
        var n = Classify(text, props, ends, original);
        var context = new Context(props[..n], original[..n], effective[..n]);
        for (var i = 1; i < n; i++)
        {
            results[ends[i - 1]] = context.Decide(i);
        }
        // LB3: always break at the end of the text.
        results[ends[n - 1]] = BreakOpportunity.Mandatory;
    }

    /// <summary>
    /// Decodes <paramref name="text"/> rune by rune and reads the class and property flags of
    /// each rune, adding the dotted circle and hyphen flags.
    /// </summary>
    /// <param name="text">The input text.</param>
    /// <param name="props">Per rune, the class and flags.</param>
    /// <param name="ends">For each rune, the code unit index of its last code unit.</param>
    /// <param name="original">Per rune, its class as read, before any rule.</param>
    /// <returns>The number of runes produced.</returns>
    private static int Classify(ReadOnlySpan<char> text, Span<int> props, Span<int> ends, Span<byte> original)
    {
        var n = 0;
        for (var i = 0; i < text.Length;)
        {
            // On a lone surrogate the decoder yields U+FFFD and still consumes at least one unit,
            // so the loop always advances.
            Rune.DecodeFromUtf16(text[i..], out var r, out var consumed);
            var data = UnicodeData.Get(r.Value);
            // The code-point flags are ORed over the table word. The class stays in the low six
            // bits, and the flags sit at bits 16 and 17.
            props[n] = data | r.Value switch
            {
                0x25CC => DottedCircleFlag,
                0x2010 => HyphenFlag,
                _ => 0,
            };
            // Masking to the low six bits keeps only the class and drops every flag, so it fits a
            // byte.
            original[n] = (byte)(data & 0x3F);
            i += consumed;
            // For a surrogate pair at units 4 and 5, i becomes 6 and the rune's end is 5, its last
            // unit.
            ends[n] = i - 1;
            n++;
        }

        // With surrogate pairs this count is below text.Length. Only the first n entries of each
        // span are meaningful.
        return n;
    }

    /// <summary>
    /// The per-text classes and flags the pair rules consult, with rules LB9 and LB10 applied
    /// once per text.
    /// </summary>
    private readonly ref struct Context
    {
        private readonly Span<int> _props;
        private readonly ReadOnlySpan<byte> _original;
        private readonly Span<byte> _class;

        /// <summary>Resolves the per-text classes, including the LB9 absorption.</summary>
        /// <param name="props">The per-unit classes and flags, flags in the high bits.</param>
        /// <param name="original">The classes exactly as read, for <see cref="Original"/>.</param>
        /// <param name="effective">The destination for the absorbed classes.</param>
        public Context(Span<int> props, ReadOnlySpan<byte> original, Span<byte> effective)
        {
            _props = props;
            _original = original;
            _class = effective;
            // The loop runs over props.Length, so the three spans must all be cut to the rune
            // count.
            for (var i = 0; i < props.Length; i++)
            {
                var c = (LineBreakClass)original[i];
                if (c is LineBreakClass.CM or LineBreakClass.ZWJ)
                {
                    if (i > 0)
                    {
                        // This reads effective, not original, at i - 1. A run of marks therefore
                        // chains back to its base, and every mark in the run takes the base's
                        // class.
                        switch ((LineBreakClass)effective[i - 1])
                        {
                            // After a hard break, ZW or a space there is no base to join, so the
                            // mark falls through to LB10 below.
                            case LineBreakClass.BK:
                            case LineBreakClass.CR:
                            case LineBreakClass.LF:
                            case LineBreakClass.NL:
                            case LineBreakClass.ZW:
                            case LineBreakClass.SP:
                                break;
                            default:
                                effective[i] = effective[i - 1];
                                // The mark takes the base's whole word, flags included, so Has on
                                // an absorbed unit answers for its base. AbsorbedFlag is then set
                                // on top.
                                props[i] = (props[i - 1] & ~AbsorbedFlag) | AbsorbedFlag;
                                continue;
                        }
                    }

                    // LB10: a mark with no base is read as AL. Its word is reset to bare AL, so
                    // its own flags are dropped, and it is not marked absorbed, so it stands as a
                    // base itself.
                    effective[i] = (byte)LineBreakClass.AL;
                    props[i] = (int)LineBreakClass.AL;
                    continue;
                }

                effective[i] = (byte)c;
            }
        }

        /// <summary>The class a unit had when the text was read, before any rule.</summary>
        /// <param name="i">The unit.</param>
        private LineBreakClass Original(int i) => (LineBreakClass)_original[i];

        /// <summary>The class the pair rules see for a unit, after the LB9 absorption and LB10.</summary>
        /// <param name="i">The unit.</param>
        private LineBreakClass Class(int i) => (LineBreakClass)_class[i];

        /// <summary>Whether a unit is a mark or joiner absorbed into its base by rule LB9.</summary>
        /// <param name="i">The unit.</param>
        private bool Absorbed(int i) => (_props[i] & AbsorbedFlag) != 0;

        private bool Has(int i, int flag) => (_props[i] & flag) != 0;

        /// <summary>Whether a unit is East Asian wide.</summary>
        /// <param name="i">The unit.</param>
        private bool EastAsian(int i) => Has(i, 0x800);

        /// <summary>The nearest unit before <paramref name="i"/> that is not an absorbed mark, or -1.</summary>
        /// <param name="i">The unit to start before.</param>
        private int Prev(int i)
        {
            // This never returns an absorbed unit. A return of -1 means only absorbed units, or
            // none, lie before i.
            i--;
            while (i >= 0 && Absorbed(i))
            {
                i--;
            }

            return i;
        }

        /// <summary>The nearest unit after <paramref name="i"/> that is not an absorbed mark, or -1.</summary>
        /// <param name="i">The unit to start after.</param>
        private int Next(int i)
        {
            i++;
            while (i < _props.Length && Absorbed(i))
            {
                i++;
            }

            return i >= _props.Length ? -1 : i;
        }

        /// <summary>Steps back over a run of spaces, which the rules read through as if they were not there.</summary>
        /// <param name="i">The unit at or before which the run begins.</param>
        /// <returns>The unit before the run, or -1.</returns>
        private int BeforeSpaces(int i)
        {
            // The run includes i itself, so a non-space i is returned unchanged. A mark after a
            // space is never absorbed (LB10 makes it AL), so such a mark ends the run.
            while (i >= 0 && Class(i) == LineBreakClass.SP)
            {
                i = Prev(i);
            }

            return i;
        }

        /// <summary>Whether a unit is one of the Aksara consonant classes, including a dotted circle acting as one.</summary>
        /// <param name="i">The unit.</param>
        private bool IsAksara(int i)
        {
            var c = Class(i);
            // The dotted circle counts through its flag whatever class the table gives it.
            return c is LineBreakClass.AK or LineBreakClass.AS || Has(i, DottedCircleFlag);
        }

        /// <summary>Decides whether there is a break between <paramref name="i"/> - 1 and <paramref name="i"/>, with UAX #14 rule numbers in place of the prose.</summary>
        /// <param name="i">The position of the candidate break, between <c>i - 1</c> and <c>i</c>.</param>
        public BreakOpportunity Decide(int i)
        {
            // Rules LB4 to LB8a read the classes as read, before any absorption. Hard breaks,
            // spaces and ZW are never absorbed, and a ZWJ must be seen as itself even when LB9
            // folded it into a base. Callers must pass i of at least 1.
            var before = Original(i - 1);
            var after = Original(i);

            // LB4
            if (before == LineBreakClass.BK)
            {
                return BreakOpportunity.Mandatory;
            }

            // LB5.
            if (before == LineBreakClass.CR && after == LineBreakClass.LF)
            {
                return BreakOpportunity.None;
            }

            // This check comes after the CR LF test, so that pair stays unbroken while a lone CR,
            // LF or NL still forces a break.
            if (before is LineBreakClass.CR or LineBreakClass.LF or LineBreakClass.NL)
            {
                return BreakOpportunity.Mandatory;
            }

            // LB6: do not break before hard line breaks.
            // LB7: do not break before SP or ZW.
            if (after is LineBreakClass.BK or LineBreakClass.CR or LineBreakClass.LF or LineBreakClass.NL
                or LineBreakClass.SP or LineBreakClass.ZW)
            {
                // Refusing a break before SP here makes the LB8 break after ZW land after the
                // whole run of spaces, not inside it.
                return BreakOpportunity.None;
            }

            // LB8: break after a zero width space, also past the spaces that follow it.
            var zw = i - 1;
            // Plain decrement is enough here. Spaces are never absorbed, and a mark after ZW or a
            // space is made AL rather than absorbed.
            while (zw >= 0 && Original(zw) == LineBreakClass.SP)
            {
                zw--;
            }

            if (zw >= 0 && Original(zw) == LineBreakClass.ZW)
            {
                return BreakOpportunity.Allowed;
            }

            // LB8a: do not break after ZWJ.
            // LB9: do not break before a mark absorbed into its base.
            if (before == LineBreakClass.ZWJ || Absorbed(i))
            {
                // From here on i is never an absorbed unit, so Class(i) and Has(i, …) describe a
                // base.
                return BreakOpportunity.None;
            }

            // The last base before the candidate break, past any units absorbed into it by LB9.
            var b = Absorbed(i - 1) ? Prev(i) : i - 1;
            var eb = Class(b);

            // The class after the candidate break, with an unabsorbed mark already read as AL (LB10).
            var ea = Class(i);

            // LB11
            if (after == LineBreakClass.WJ || eb == LineBreakClass.WJ)
            {
                return BreakOpportunity.None;
            }

            // LB12
            if (eb == LineBreakClass.GL)
            {
                return BreakOpportunity.None;
            }

            // LB12a
            if (ea == LineBreakClass.GL)
            {
                switch (eb)
                {
                    case LineBreakClass.SP:
                    case LineBreakClass.BA:
                    case LineBreakClass.HY:
                        break;
                    default:
                        return BreakOpportunity.None;
                }
            }

            // LB13
            if (ea is LineBreakClass.CL or LineBreakClass.CP or LineBreakClass.EX or LineBreakClass.SY)
            {
                return BreakOpportunity.None;
            }

            // This is the last base before the break once trailing spaces are skipped, or -1 when
            // only spaces reach back to the start. LB7 has already refused a break before SP, so
            // these space-spanning rules always test the break after the whole run.
            var bsp = BeforeSpaces(b);

            // LB14
            if (bsp >= 0 && Class(bsp) == LineBreakClass.OP)
            {
                return BreakOpportunity.None;
            }

            // LB15a: an opening quote preceded by the start of text, a hard break, a space, a zero
            // width space, a glue, an opening bracket or another quote is the open end of a quotation.
            if (bsp >= 0 && Class(bsp) == LineBreakClass.QU && Has(bsp, 0x2000))
            {
                var q = Prev(bsp);
                // The start of the text counts as an opening context, so a quote there binds to
                // what follows.
                if (q < 0)
                {
                    return BreakOpportunity.None;
                }

                switch (Class(q))
                {
                    case LineBreakClass.BK:
                    case LineBreakClass.CR:
                    case LineBreakClass.LF:
                    case LineBreakClass.NL:
                    case LineBreakClass.OP:
                    case LineBreakClass.QU:
                    case LineBreakClass.GL:
                    case LineBreakClass.SP:
                    case LineBreakClass.ZW:
                        return BreakOpportunity.None;
                }
            }

            // This is the base after the unit at i, skipping marks absorbed into i, or -1 at the
            // end of the text. Rules LB15b, LB15c, LB19a, LB25 and LB28a look ahead through it.
            var n = Next(i);

            // LB15b: a closing quote followed by the end of text, a hard break, a space, a zero
            // width space or one of the classes GL, WJ, CL, CP, EX, IS, QU or SY is the close end
            // of a quotation.
            if (ea == LineBreakClass.QU && Has(i, 0x4000))
            {
                // The end of the text counts as a closing context.
                if (n < 0)
                {
                    return BreakOpportunity.None;
                }

                switch (Class(n))
                {
                    case LineBreakClass.BK:
                    case LineBreakClass.CR:
                    case LineBreakClass.LF:
                    case LineBreakClass.NL:
                    case LineBreakClass.SP:
                    case LineBreakClass.ZW:
                    case LineBreakClass.GL:
                    case LineBreakClass.WJ:
                    case LineBreakClass.CL:
                    case LineBreakClass.CP:
                    case LineBreakClass.EX:
                    case LineBreakClass.IS:
                    case LineBreakClass.QU:
                    case LineBreakClass.SY:
                        return BreakOpportunity.None;
                }
            }

            // LB15c
            if (eb == LineBreakClass.SP && ea == LineBreakClass.IS && n >= 0 && Class(n) == LineBreakClass.NU)
            {
                return BreakOpportunity.Allowed;
            }

            // LB15d
            if (ea == LineBreakClass.IS)
            {
                return BreakOpportunity.None;
            }

            // LB16
            if (ea == LineBreakClass.NS && bsp >= 0)
            {
                switch (Class(bsp))
                {
                    case LineBreakClass.CL:
                    case LineBreakClass.CP:
                        return BreakOpportunity.None;
                }
            }

            // LB17
            if (ea == LineBreakClass.B2 && bsp >= 0 && Class(bsp) == LineBreakClass.B2)
            {
                return BreakOpportunity.None;
            }

            // LB18
            if (eb == LineBreakClass.SP)
            {
                return BreakOpportunity.Allowed;
            }

            // LB19: do not break before a quotation mark that is not initial punctuation, nor
            // after one that is not final punctuation.
            if (ea == LineBreakClass.QU && !Has(i, 0x2000))
            {
                return BreakOpportunity.None;
            }

            if (eb == LineBreakClass.QU && !Has(b, 0x4000))
            {
                return BreakOpportunity.None;
            }

            // LB19a: a break around a quotation mark is only taken with East Asian text on both sides.
            if (ea == LineBreakClass.QU)
            {
                // With no unit after the quote, the quote has no East Asian text on both sides, so
                // there is no break.
                if (!EastAsian(b) || n < 0 || !EastAsian(n))
                {
                    return BreakOpportunity.None;
                }
            }

            if (eb == LineBreakClass.QU)
            {
                var p = Prev(b);
                if (!EastAsian(i) || p < 0 || !EastAsian(p))
                {
                    return BreakOpportunity.None;
                }
            }

            // LB20: break before and after CB.
            if (ea == LineBreakClass.CB || eb == LineBreakClass.CB)
            {
                return BreakOpportunity.Allowed;
            }

            // LB20a: do not break after a word-initial hyphen.
            if (ea == LineBreakClass.AL && (eb == LineBreakClass.HY || Has(b, HyphenFlag)))
            {
                var p = Prev(b);
                // A hyphen at the start of the text counts as word-initial.
                if (p < 0)
                {
                    return BreakOpportunity.None;
                }

                switch (Class(p))
                {
                    case LineBreakClass.BK:
                    case LineBreakClass.CR:
                    case LineBreakClass.LF:
                    case LineBreakClass.NL:
                    case LineBreakClass.SP:
                    case LineBreakClass.ZW:
                    case LineBreakClass.CB:
                    case LineBreakClass.GL:
                        return BreakOpportunity.None;
                }
            }

            // LB21
            if (ea == LineBreakClass.BA || ea == LineBreakClass.HY || ea == LineBreakClass.NS)
            {
                return BreakOpportunity.None;
            }

            if (eb == LineBreakClass.BB)
            {
                return BreakOpportunity.None;
            }

            // LB21a: do not break after a hebrew letter and a hyphen, unless a hebrew letter follows.
            if (ea != LineBreakClass.HL && (eb == LineBreakClass.HY || (eb == LineBreakClass.BA && !EastAsian(b))))
            {
                var p = Prev(b);
                if (p >= 0 && Class(p) == LineBreakClass.HL)
                {
                    return BreakOpportunity.None;
                }
            }

            // LB21b, LB22
            if ((eb == LineBreakClass.SY && ea == LineBreakClass.HL) || ea == LineBreakClass.IN)
            {
                return BreakOpportunity.None;
            }

            // LB23
            if (eb is LineBreakClass.AL or LineBreakClass.HL && ea == LineBreakClass.NU)
            {
                return BreakOpportunity.None;
            }

            if (eb == LineBreakClass.NU && ea is LineBreakClass.AL or LineBreakClass.HL)
            {
                return BreakOpportunity.None;
            }

            // LB23a
            if (eb == LineBreakClass.PR && ea is LineBreakClass.ID or LineBreakClass.EB or LineBreakClass.EM)
            {
                return BreakOpportunity.None;
            }

            if (eb is LineBreakClass.ID or LineBreakClass.EB or LineBreakClass.EM && ea == LineBreakClass.PO)
            {
                return BreakOpportunity.None;
            }

            // LB24
            if (eb is LineBreakClass.PR or LineBreakClass.PO && ea is LineBreakClass.AL or LineBreakClass.HL)
            {
                return BreakOpportunity.None;
            }

            if (eb is LineBreakClass.AL or LineBreakClass.HL && ea is LineBreakClass.PR or LineBreakClass.PO)
            {
                return BreakOpportunity.None;
            }

            // LB25
            if (Number(b, eb, i, ea, n))
            {
                return BreakOpportunity.None;
            }

            // LB26
            if (eb == LineBreakClass.JL && ea is LineBreakClass.JL or LineBreakClass.JV or LineBreakClass.H2 or LineBreakClass.H3)
            {
                return BreakOpportunity.None;
            }

            if (eb is LineBreakClass.JV or LineBreakClass.H2 && ea is LineBreakClass.JV or LineBreakClass.JT)
            {
                return BreakOpportunity.None;
            }

            if (eb is LineBreakClass.JT or LineBreakClass.H3 && ea == LineBreakClass.JT)
            {
                return BreakOpportunity.None;
            }

            // LB27
            if (eb is LineBreakClass.JL or LineBreakClass.JV or LineBreakClass.JT or LineBreakClass.H2 or LineBreakClass.H3
                && ea == LineBreakClass.PO)
            {
                return BreakOpportunity.None;
            }

            if (eb == LineBreakClass.PR && ea is LineBreakClass.JL or LineBreakClass.JV or LineBreakClass.JT or LineBreakClass.H2 or LineBreakClass.H3)
            {
                return BreakOpportunity.None;
            }

            // LB28
            if (eb is LineBreakClass.AL or LineBreakClass.HL && ea is LineBreakClass.AL or LineBreakClass.HL)
            {
                return BreakOpportunity.None;
            }

            // LB28a: the Aksara support glyphs hang around the letter.
            if (eb == LineBreakClass.AP && IsAksara(i))
            {
                return BreakOpportunity.None;
            }

            if (IsAksara(b) && ea is LineBreakClass.VF or LineBreakClass.VI)
            {
                return BreakOpportunity.None;
            }

            // A virama reaches the letter behind it, over the dotted circle too.
            if (eb == LineBreakClass.VI && (ea == LineBreakClass.AK || Has(i, DottedCircleFlag)))
            {
                var p = Prev(b);
                // The consonant before the virama is found through Prev, so marks absorbed into it
                // do not hide it.
                if (p >= 0 && IsAksara(p))
                {
                    return BreakOpportunity.None;
                }
            }

            // This looks ahead to the unit after i, so the pair of consonants stays together when
            // a final follows.
            if (IsAksara(b) && IsAksara(i) && n >= 0 && Class(n) == LineBreakClass.VF)
            {
                return BreakOpportunity.None;
            }

            // LB29
            if (eb == LineBreakClass.IS && ea is LineBreakClass.AL or LineBreakClass.HL)
            {
                return BreakOpportunity.None;
            }

            // LB30
            if (eb is LineBreakClass.AL or LineBreakClass.HL or LineBreakClass.NU
                && ea == LineBreakClass.OP && !EastAsian(i))
            {
                return BreakOpportunity.None;
            }

            if (eb == LineBreakClass.CP && ea is LineBreakClass.AL or LineBreakClass.HL or LineBreakClass.NU
                && !EastAsian(b))
            {
                return BreakOpportunity.None;
            }

            // LB30a: regional indicators stand together in pairs, so a break falls between pairs.
            if (ea == LineBreakClass.RI && eb == LineBreakClass.RI)
            {
                var run = 0;
                // This counts the RI run ending at b. With RIs at units 0, 1 and 2, the break
                // before 1 sees a run of 1 (odd, no break), and the break before 2 sees 2 (even,
                // break). That gives the pairs [0,1] and [2].
                for (var j = b; j >= 0 && Class(j) == LineBreakClass.RI; j = Prev(j))
                {
                    run++;
                }

                if (run % 2 == 1)
                {
                    return BreakOpportunity.None;
                }
            }

            // LB30b
            if (ea == LineBreakClass.EM && (eb == LineBreakClass.EB || (Has(b, 0x1000) && Has(b, 0x8000))))
            {
                return BreakOpportunity.None;
            }

            // LB31
            return BreakOpportunity.Allowed;
        }

        /// <summary>
        /// Rule LB25: whether a break here splits a number from its prefix, suffix, sign or the
        /// digits and separators behind it.
        /// </summary>
        /// <param name="j">The last base before the candidate break.</param>
        /// <param name="b">The class of that base.</param>
        /// <param name="i">The unit the candidate break precedes.</param>
        /// <param name="a">The class of that unit, after the marks.</param>
        /// <param name="next">The unit after it, or -1.</param>
        private bool Number(int j, LineBreakClass b, int i, LineBreakClass a, int next)
        {
            // NU (SY | IS)* (CL | CP)? x (PO | PR)
            if (a is LineBreakClass.PO or LineBreakClass.PR)
            {
                // A closing bracket or parenthesis is allowed once, directly before the prefix or
                // suffix. The walk starts behind it.
                var k = b is LineBreakClass.CL or LineBreakClass.CP ? Prev(j) : j;
                // Any number of IS and SY separators may stand between the digits and what
                // follows. Prev skips marks absorbed into them.
                while (k >= 0 && Class(k) is LineBreakClass.IS or LineBreakClass.SY)
                {
                    k = Prev(k);
                }

                if (k >= 0 && Class(k) == LineBreakClass.NU)
                {
                    return true;
                }
            }

            // (PO | PR) x OP IS? NU
            if (b is LineBreakClass.PO or LineBreakClass.PR && a == LineBreakClass.OP && next >= 0)
            {
                // At most one IS may stand between the opening bracket and the digit.
                var k = Class(next) == LineBreakClass.IS ? Next(next) : next;
                if (k >= 0 && Class(k) == LineBreakClass.NU)
                {
                    return true;
                }
            }

            // (PO | PR | HY | IS) x NU, NU (SY | IS)* x NU
            if (a == LineBreakClass.NU)
            {
                // A separator, hyphen, prefix or suffix directly before a digit always holds. No
                // look-back is needed for these.
                switch (b)
                {
                    case LineBreakClass.IS:
                    case LineBreakClass.HY:
                    case LineBreakClass.PO:
                    case LineBreakClass.PR:
                        return true;
                }

                // When b is itself NU the loop does not run, so two adjacent digits always stay
                // together. In "3/4", the break before 4 walks from '/' back to '3' and holds.
                var k = j;
                while (k >= 0 && Class(k) is LineBreakClass.IS or LineBreakClass.SY)
                {
                    k = Prev(k);
                }

                if (k >= 0 && Class(k) == LineBreakClass.NU)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
