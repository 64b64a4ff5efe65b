using Garrarix.Pdf.Search.Unicode;

namespace Garrarix.Pdf.Search;

// UAX #29 sentence segmentation, optionally tailored so that line breaks count
// as spaces and a horizontal ellipsis terminates a sentence, together with
// abbreviation lists that keep a period from ending a sentence.
internal static class SentenceSegmenter
{
    // Abbreviations per language, in lower case and without their periods.
    private static readonly Dictionary<string, HashSet<string>> Abbreviations = new(StringComparer.Ordinal)
    {
        ["de"] = Set("abb abs abt adr allg anh anm art aufl bd bearb bes best betr bspw bzgl bzw ca chr d dgl dipl dr dt ebd eigtl entspr erg evtl fa ff fr frl gegr gem geb ges ggf gmbh hr hrsg i inkl insb jh jhd jr kap kfm kfr lfd lt max min mio mrd mwst nachf nr o od pkt prof rd s sog st std str tel u usf v vgl vs z zb zt zz zzt zzgl"),
        ["en"] = Set("a approx apr assn aug ave b c capt co corp dec dept dr e eg esp est feb fig figs g gen gov i ie inc jan jr jul jun lt ltd mar mr mrs ms mt no nos nov oct p pp prof rd rev sen sep sept sgt sr st vol vols vs"),
        ["es"] = Set("a admón apdo aprox art avda av c cap cía cf d dña dr dra ee ej fig gral ibíd ing lic lda ldo n núm p pág págs prof profa pza s sr sra sras sres srta sta sto ud uds v vd vds vol"),
        ["fr"] = Set("av bd c cf ch chap dr env ex fig hab ibid j m me mgr mlle mlles mm mme mmes n no p pp pr prof r s st ste t vol"),
        ["pt"] = Set("a apt art av c cap cf d dr dra dras drs ex exa fig ilmo ilma lda ltda n nº núm p pág págs prof profa r s sr sra sras srs srta sto v vol"),
    };

    // German writes a full stop after a day number, so such a stop is no
    // sentence end when the name of a month follows.
    private static readonly HashSet<string> GermanMonths =
        Set("januar februar märz april mai juni juli august september oktober november dezember jan feb mär apr jun jul aug sep sept okt nov dez");

    // Partitions the whole text into sentences, one span per sentence, trimmed
    // of spaces. hardBreaks are offsets that always end a sentence; language
    // selects the abbreviations.
    public static List<TextSpan> Sentences(string text, string? language, IReadOnlyCollection<int> hardBreaks)
    {
        HashSet<string> abbreviations = AbbreviationsFor(language);
        // A null language also enables the German day and month rule.
        bool german = language is null || language.StartsWith("de", StringComparison.OrdinalIgnoreCase);
        // The set orders cuts and drops duplicates. For empty text it holds only 0, so no sentence
        // results.
        SortedSet<int> cuts = [0, text.Length];
        foreach (int cut in Breaks(text, tailored: true))
        {
            if (!IsAbbreviation(text, cut, abbreviations, german))
            {
                cuts.Add(cut);
            }
        }
        // Hard breaks are added after the abbreviation filter, so they apply even behind an
        // abbreviation. Breaks at either end or outside the text are dropped.
        foreach (int cut in hardBreaks)
        {
            if (cut > 0 && cut < text.Length)
            {
                cuts.Add(cut);
            }
        }

        List<TextSpan> sentences = [];
        int start = -1;
        foreach (int cut in cuts)
        {
            if (start >= 0)
            {
                Add(sentences, text, start, cut);
            }
            start = cut;
        }
        return sentences;
    }

    // The UAX #29 sentence break opportunities, as offsets into text. The first
    // element is 0 and the last is text.Length.
    public static List<int> Breaks(string text, bool tailored)
    {
        CodePoints points = new(text);
        int count = points.Count;
        List<int> breaks = [];
        if (count == 0)
        {
            return breaks;
        }

        SentenceBreak[] property = new SentenceBreak[count];
        for (int i = 0; i < count; i++)
        {
            property[i] = Property(points.Values[i], tailored);
        }

        // SB5: combining and formatting marks join the preceding code point,
        // unless that is a paragraph separator.
        List<int> units = new(count);
        // units holds the first code point of each SB5 unit. Extend or Format after a paragraph
        // separator starts its own unit. Breaks use the offset of a unit's first code point, so
        // they never fall inside a unit.
        for (int i = 0; i < count; i++)
        {
            if (i == 0 || property[i] is not (SentenceBreak.Extend or SentenceBreak.Format) ||
                IsParaSep(property[i - 1]))
            {
                units.Add(i);
            }
        }

        SentenceBreak[] q = new SentenceBreak[units.Count];
        for (int i = 0; i < q.Length; i++)
        {
            q[i] = property[units[i]];
        }

        breaks.Add(0);
        for (int k = 1; k < q.Length; k++)
        {
            if (BreaksBefore(q, k))
            {
                breaks.Add(points.Offsets[units[k]]);
            }
        }
        if (breaks[^1] != text.Length)
        {
            breaks.Add(text.Length);
        }
        return breaks;
    }

    // When tailored, a line feed and a carriage return count as spaces, and
    // U+2026 horizontal ellipsis terminates a sentence like a period.
    private static SentenceBreak Property(int codePoint, bool tailored)
    {
        if (tailored)
        {
            // CR and LF become spaces, so SB4 never fires on them and a sentence wrapped over
            // lines stays whole. Only Sep still separates paragraphs.
            if (codePoint is '\n' or '\r')
            {
                return SentenceBreak.Sp;
            }
            if (codePoint == 0x2026)
            {
                return SentenceBreak.ATerm;
            }
        }
        return SegmentationData.Sentence(codePoint);
    }

    // SB3..SB11 between q[k - 1] and q[k].
    private static bool BreaksBefore(SentenceBreak[] q, int k)
    {
        SentenceBreak left = q[k - 1];
        SentenceBreak right = q[k];

        if (left == SentenceBreak.CR && right == SentenceBreak.LF)
        {
            return false; // SB3: a carriage return and a line feed stay together.
        }
        if (IsParaSep(left))
        {
            return true; // SB4: a break follows a paragraph separator.
        }
        if (left == SentenceBreak.ATerm && right == SentenceBreak.Numeric)
        {
            return false; // SB6: decimal numbers and abbreviations.
        }
        if (k >= 2 && q[k - 2] is SentenceBreak.Upper or SentenceBreak.Lower &&
            left == SentenceBreak.ATerm && right == SentenceBreak.Upper)
        {
            return false; // SB7: a name such as "Mr. Ed" or an abbreviated list.
        }

        // Walks back over Sp, then Close, to find a terminator. Before "T" in `left.") Then` the
        // walk passes a space, two Close and stops on the period.
        int end = k - 1;
        bool afterSpace = false;
        while (end >= 0 && q[end] == SentenceBreak.Sp)
        {
            end--;
            afterSpace = true;
        }
        while (end >= 0 && q[end] == SentenceBreak.Close)
        {
            end--;
        }
        if (end < 0 || q[end] is not (SentenceBreak.ATerm or SentenceBreak.STerm))
        {
            return false; // More characters of the sentence follow.
        }

        if (q[end] == SentenceBreak.ATerm && LowerFollows(q, k))
        {
            return false; // SB8: an abbreviation before lower case text.
        }
        if (right is SentenceBreak.SContinue or SentenceBreak.ATerm or SentenceBreak.STerm)
        {
            return false; // SB8a: more terminators of the same sentence.
        }
        // Trailing spaces and a paragraph separator stay with the sentence. In "Hi.  Yes" the
        // break comes before "Y", and Add trims the spaces.
        if ((!afterSpace && right == SentenceBreak.Close) || right == SentenceBreak.Sp || IsParaSep(right))
        {
            return false; // SB9, SB10 and SB11.
        }
        return true;
    }

    // SB8: nothing that can end a sentence intervenes until lower case text.
    private static bool LowerFollows(SentenceBreak[] q, int k)
    {
        // Sp, Close, Numeric, SContinue, Other and similar classes are skipped. Reaching the end
        // counts as no lower case.
        for (int i = k; i < q.Length; i++)
        {
            switch (q[i])
            {
                case SentenceBreak.Lower:
                    return true;
                case SentenceBreak.Sep:
                case SentenceBreak.CR:
                case SentenceBreak.LF:
                case SentenceBreak.Upper:
                case SentenceBreak.OLetter:
                case SentenceBreak.ATerm:
                case SentenceBreak.STerm:
                    return false;
            }
        }
        return false;
    }

    private static bool IsParaSep(SentenceBreak value) => value is SentenceBreak.CR or SentenceBreak.LF or SentenceBreak.Sep;

    // Whether the period closest before the cut ends an abbreviation. The word
    // before the period runs over letters and digits and over periods between
    // letters, as in "G. M. b. H.", while a period directly behind another
    // sentence terminator is no abbreviation. In German, a day number followed
    // by the name of a month joins the period with the following text.
    private static bool IsAbbreviation(string text, int cut, HashSet<string> abbreviations, bool german)
    {
        if (cut <= 0 || cut >= text.Length)
        {
            return false;
        }
        int end = cut - 1;
        while (end >= 0 && TextFolding.IsSpace(text[end])) end--;
        // "..." or "?." is no abbreviation, and a period with nothing before it is none either.
        if (end < 1 || text[end] != '.' || text[end - 1] is '!' or '.' or '?' or '…')
        {
            return false;
        }

        int begin = end;
        // A period counts as part of the word only between letters. "z.B." gives "z.B", which
        // becomes "zb". A spaced "G. M. b. H." stops at each space and yields single letters.
        while (begin > 0 && (char.IsLetterOrDigit(text[begin - 1]) || (text[begin - 1] == '.' && begin - 2 >= 0 && char.IsLetter(text[begin - 2]))))
        {
            begin--;
        }
        string word = text[begin..end];
        if (word.Length == 0)
        {
            return false;
        }
        // Any single letter counts as an initial, whatever the language.
        if (word.Length == 1 && char.IsLetter(word[0]))
        {
            return true;
        }
        if (abbreviations.Contains(word.Replace(".", string.Empty, StringComparison.Ordinal).ToLowerInvariant()))
        {
            return true;
        }

        // cut sits after the spaces, so this reads the next word. "3. März" gives "3" and "märz",
        // and the period stays inside the sentence. The rule applies only to one or two digits.
        int wordEnd = cut;
        while (wordEnd < text.Length && char.IsLetterOrDigit(text[wordEnd])) wordEnd++;
        return german && word.Length <= 2 && word.All(char.IsDigit) &&
            GermanMonths.Contains(text[cut..wordEnd].ToLowerInvariant());
    }

    // The abbreviation list of the language, or all lists merged when the
    // language has none.
    private static HashSet<string> AbbreviationsFor(string? language)
    {
        // Only the first two letters count, so "en-GB" and "EN" both select "en". A null, short or
        // unknown language gets a new merged set on each call.
        if (language is not null && language.Length >= 2 &&
            Abbreviations.TryGetValue(language[..2].ToLowerInvariant(), out HashSet<string>? language2))
        {
            return language2;
        }
        HashSet<string> all = new(StringComparer.Ordinal);
        foreach (HashSet<string> one in Abbreviations.Values)
        {
            all.UnionWith(one);
        }
        return all;
    }

    private static void Add(List<TextSpan> sentences, string text, int start, int end)
    {
        while (start < end && TextFolding.IsSpace(text[start])) start++;
        while (end > start && TextFolding.IsSpace(text[end - 1])) end--;
        if (end > start)
        {
            sentences.Add(new TextSpan(start, end));
        }
    }

    private static HashSet<string> Set(string words) => new(words.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
}
