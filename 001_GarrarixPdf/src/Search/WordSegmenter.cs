using Garrarix.Pdf.Search.Unicode;
using Garrarix.Pdf.Text.Unicode;

namespace Garrarix.Pdf.Search;

// UAX #29 word segmentation, optionally tailored so that letters of scripts
// written without spaces stay together.
internal static class WordSegmenter
{
    public static List<TextSpan> Words(string text)
    {
        List<TextSpan> words = [];
        CodePoints points = new(text);

        // A word is every span between two break opportunities that contains
        // at least one word code point.
        List<int> breaks = Breaks(points, text.Length, tailored: true);

        int point = 0;
        // breaks ascend, so point only moves forward and the whole scan stays linear. A segment of
        // spaces or punctuation alone yields no word.
        for (int i = 0; i + 1 < breaks.Count; i++)
        {
            int start = breaks[i];
            int end = breaks[i + 1];
            while (point < points.Count && points.Offsets[point] < start) point++;
            for (int k = point; k < points.Count && points.Offsets[k] < end; k++)
            {
                if (IsWordCodePoint(points.Values[k]))
                {
                    words.Add(new TextSpan(start, end));
                    break;
                }
            }
        }
        return words;
    }

    // The UAX #29 break opportunities between characters, as offsets into text.
    // The first element is 0 and the last is text.Length.
    public static List<int> Breaks(string text, bool tailored) =>
        Breaks(new CodePoints(text), text.Length, tailored);

    // Whether index does not lie strictly inside one of the given spans.
    // Spans are sorted and do not overlap, so a binary search decides.
    public static bool IsWordEdge(List<TextSpan> words, int index)
    {
        int low = 0, high = words.Count - 1;
        while (low <= high)
        {
            // The unsigned shift keeps the midpoint correct even if low + high exceeds
            // int.MaxValue.
            int mid = (low + high) >>> 1;
            TextSpan span = words[mid];
            // Both ends of a span count as edges: for a span of 3 to 7, indexes 3 and 7 are edges
            // and 4 to 6 are not. An empty list makes every index an edge.
            if (index <= span.Start) high = mid - 1;
            else if (index >= span.End) low = mid + 1;
            else return false;
        }
        return true;
    }

    // tailored enables the No_Space tailoring.
    private static List<int> Breaks(CodePoints points, int length, bool tailored)
    {
        int count = points.Count;
        List<int> breaks = [];
        // Empty text yields no breaks at all, not 0 and 0, so Words returns no span.
        if (count == 0)
        {
            return breaks;
        }

        WordBreak[] property = new WordBreak[count];
        for (int i = 0; i < count; i++)
        {
            property[i] = SegmentationData.Word(points.Values[i]);
        }

        breaks.Add(0);
        for (int i = 1; i < count; i++)
        {
            if (BreaksBefore(points, property, i, tailored))
            {
                // Breaks fall only at code point offsets, so a surrogate pair is never split.
                breaks.Add(points.Offsets[i]);
            }
        }
        breaks.Add(length);
        return breaks;
    }

    private static bool BreaksBefore(CodePoints points, WordBreak[] p, int i, bool tailored)
    {
        WordBreak left = p[i - 1];
        WordBreak right = p[i];

        // Must precede the newline test, since CR and LF both count as newlines there.
        if (left == WordBreak.CR && right == WordBreak.LF)
        {
            return false; // WB3: a carriage return and a line feed stay together.
        }
        if (IsNewline(left) || IsNewline(right))
        {
            return true; // WB3a and WB3b: line breaks end the text.
        }
        if (left == WordBreak.ZWJ && (UnicodeData.Get(points.Values[i]) & 0x1000) != 0)
        {
            return false; // WB3c: emoji modifier and ZWJ sequences.
        }
        if (left == WordBreak.WSegSpace && right == WordBreak.WSegSpace)
        {
            return false; // WB3d: consecutive spaces form one word segment.
        }
        // Comes after the newline tests, so an ignored code point after a line break still breaks.
        if (IsIgnored(right))
        {
            return false; // WB4. WSegSpace is not part of the ignored classes.
        }

        // From here on, rules skip ignored code points. left1 is the nearest non-ignored code
        // point before i, right1 the next one after i, and left2 the one before left1. A missing
        // neighbour reads as Other, which no rule matches.
        int prior = Prior(p, i);
        WordBreak left1 = p[prior];
        int next = Next(p, i);
        WordBreak right1 = next >= 0 ? p[next] : WordBreak.Other;
        int beforePrior = prior > 0 ? Prior(p, prior) : -1;
        WordBreak left2 = beforePrior >= 0 ? p[beforePrior] : WordBreak.Other;

        // WB5..WB13b.
        if (IsAHLetter(left1) && IsAHLetter(right)) return false; // WB5
        if (IsAHLetter(left1) && (right is WordBreak.MidLetter || IsMidNumLetQ(right)) && IsAHLetter(right1)) return false; // WB6
        if (IsAHLetter(left2) && (left1 is WordBreak.MidLetter || IsMidNumLetQ(left1)) && IsAHLetter(right)) return false; // WB7
        if (left1 == WordBreak.HebrewLetter && right == WordBreak.SingleQuote) return false; // WB7a
        if (left1 == WordBreak.HebrewLetter && right == WordBreak.DoubleQuote && right1 == WordBreak.HebrewLetter) return false; // WB7b
        if (left2 == WordBreak.HebrewLetter && left1 == WordBreak.DoubleQuote && right == WordBreak.HebrewLetter) return false; // WB7c
        if ((left1 == WordBreak.Numeric || IsAHLetter(left1)) && right == WordBreak.Numeric) return false; // WB8
        if (left1 == WordBreak.Numeric && IsAHLetter(right)) return false; // WB9
        if (left2 == WordBreak.Numeric && (left1 is WordBreak.MidNum or WordBreak.MidNumLet or WordBreak.SingleQuote) && right == WordBreak.Numeric) return false; // WB11

        if (left1 == WordBreak.Numeric && (right is WordBreak.MidNum or WordBreak.MidNumLet or WordBreak.SingleQuote) && right1 == WordBreak.Numeric) return false; // WB12

        if (left1 == WordBreak.Katakana && right == WordBreak.Katakana) return false; // WB13

        bool midLetter = IsAHLetter(left1) || left1 == WordBreak.Katakana || left1 is WordBreak.Numeric or WordBreak.ExtendNumLet;
        if (midLetter && right == WordBreak.ExtendNumLet)
        {
            return false; // WB13a.
        }
        bool numberFollows = IsAHLetter(right) || right is WordBreak.Katakana or WordBreak.Numeric;
        if (left1 == WordBreak.ExtendNumLet && numberFollows)
        {
            return false; // WB13b.
        }

        if (left1 == WordBreak.RegionalIndicator && right == WordBreak.RegionalIndicator)
        {
            // WB13c: regional indicators pair up from the start of the run.
            int run = 0;
            // Counts the unbroken run of regional indicators that ends at prior. Before the third
            // of A B C the run is 2, so a break falls there. Before B the run is 1, so A and B
            // stay together.
            for (int k = prior; k >= 0 && p[k] == WordBreak.RegionalIndicator; k = k > 0 ? Prior(p, k) : -1) run++;
            return run % 2 == 0;
        }

        // Checked after every UAX #29 rule, so it only joins what WB999 would split, and both
        // sides must be no-space letters: two ideographs with property Other stay in one word.
        if (tailored && IsNoSpaceLetter(points.Values[prior], left1) && IsNoSpaceLetter(points.Values[i], right))
        {
            return false; // No_Space tailoring: a script without spaces reads on.
        }
        return true; // WB999.
    }

    // The last non-ignored code point at or before index - 1; when that is a
    // line break, the ignored code point after it.
    private static int Prior(WordBreak[] p, int index)
    {
        // When the walk back crosses ignored code points and stops on a line break, the ignored
        // code point after the break stands in as left neighbour. Rules then never look across the
        // line break.
        int k = index - 1;
        while (k > 0 && IsIgnored(p[k])) k--;
        if (k < index - 1 && IsNewline(p[k]))
        {
            return k + 1;
        }
        return k;
    }

    private static int Next(WordBreak[] p, int index)
    {
        int k = index + 1;
        while (k < p.Length && IsIgnored(p[k])) k++;
        // -1 when no non-ignored code point follows.
        return k >= p.Length ? -1 : k;
    }

    private static bool IsNewline(WordBreak value) => value is WordBreak.CR or WordBreak.LF or WordBreak.Newline;

    private static bool IsIgnored(WordBreak value) => value is WordBreak.Extend or WordBreak.Format or WordBreak.ZWJ;

    private static bool IsAHLetter(WordBreak value) => value is WordBreak.ALetter or WordBreak.HebrewLetter;

    private static bool IsMidNumLetQ(WordBreak value) => value is WordBreak.SingleQuote or WordBreak.MidNumLet;

    // Katakana, and modifier and other letters without a word break property,
    // as used by scripts written without spaces between words.
    private static bool IsNoSpaceLetter(int codePoint, WordBreak value)
    {
        return value == WordBreak.Katakana || (value == WordBreak.Other &&
            System.Globalization.CharUnicodeInfo.GetUnicodeCategory(codePoint) is System.Globalization.UnicodeCategory.ModifierLetter
                or System.Globalization.UnicodeCategory.OtherLetter);
    }

    // A word code point is an ASCII letter, digit or underscore, a code point
    // with a letter, number or connector word break property, or any letter or
    // decimal digit.
    private static bool IsWordCodePoint(int codePoint)
    {
        if (codePoint < 0x80)
        {
            return char.IsAsciiLetterOrDigit((char)codePoint) || codePoint == '_';
        }

        WordBreak value = SegmentationData.Word(codePoint);
        if (value is WordBreak.ALetter or WordBreak.HebrewLetter or WordBreak.Numeric
            or WordBreak.Katakana or WordBreak.ExtendNumLet)
        {
            return true;
        }

        System.Globalization.UnicodeCategory category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(codePoint);
        // Relies on the enum order: UppercaseLetter through OtherLetter are the first five values.
        return category <= System.Globalization.UnicodeCategory.OtherLetter ||
            category == System.Globalization.UnicodeCategory.DecimalDigitNumber;
    }
}
