/*
 * Turns a non-empty uppercase Latin word into two phonetic keys, a primary and an alternate, so
 * that differently spelled names can compare equal. Encode builds a fresh instance per word, and
 * Run walks a cursor from left to right, switching on the letter at the cursor. Simple letters are
 * handled inline, while C, G, J, S, T and W go to helpers that append codes and return the next
 * cursor position. Every rule writes through Add into two builders that grow side by side, and
 * Char, At and IsVowel treat out-of-range positions as non-matching, so look-behind and look-ahead
 * never throw.
 */
using System;
using System.Text;

namespace Garrarix.Pdf.Search;

/// <summary>
/// Double Metaphone phonetic encoder. Produces a primary and an
/// alternate code for a word so both European and Slavonic/Germanic
/// spellings of a name agree.
/// Feed it the *already-Latin* form — this encoder only knows Latin
/// letters.
/// </summary>
internal sealed class Metaphone
{
    /// <summary>
    /// Cap on each returned code; Run stops only once both builders reach it, so either one can
    /// overshoot and Encode trims afterwards.
    /// </summary>
    private const int MaxLength = 4;

    private readonly string _word;
    private readonly int _last;
    /// <summary>
    /// One Add appends at most two characters, so a builder holding three can reach five; the extra
    /// capacity covers that overshoot before trimming.
    /// </summary>
    private readonly StringBuilder _primary = new StringBuilder(MaxLength + 2);
    private readonly StringBuilder _alternate = new StringBuilder(MaxLength + 2);
    /// <summary>
    /// Computed once in the constructor from W, K, CZ or WITZ anywhere in the word, then consulted
    /// by the G, J, R, S and Z rules to choose the Germanic or Slavic reading.
    /// </summary>
    private readonly bool _slavoGermanic;

    private Metaphone(string word)
    {
        _word = word;
        _last = word.Length - 1;
        _slavoGermanic = word.Contains('W', StringComparison.Ordinal)
            || word.Contains('K', StringComparison.Ordinal)
            || word.Contains("CZ", StringComparison.Ordinal)
            || word.Contains("WITZ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Encodes <paramref name="word"/> (uppercased, non-Latin letters
    /// should already be stripped or transliterated) into its primary
    /// and alternate Double Metaphone codes — at most four characters
    /// each, per the classic algorithm.
    /// </summary>
    public static (string Primary, string Alternate) Encode(string word)
    {
        // The empty case returns early because the constructor and Run index _word[0] and would
        // throw on an empty word.
        if (word.Length == 0)
        {
            return (string.Empty, string.Empty);
        }

        var instance = new Metaphone(word);
        instance.Run();
        string primary = instance._primary.ToString();
        string alternate = instance._alternate.ToString();
        // Trims each code independently, since the loop may leave one code longer than the other.
        return (
            primary.Length > MaxLength ? primary.Substring(0, MaxLength) : primary,
            alternate.Length > MaxLength ? alternate.Substring(0, MaxLength) : alternate);
    }

    private void Run()
    {
        int current = 0;
        // Skip the silent first letter of a leading GN/KN/PN/WR/PS.
        if (current == 0 && At(current, new[] { "GN", "KN", "PN", "WR", "PS" }))
        {
            // Only the silent first letter is skipped, and the second letter is then encoded
            // normally, so PS starts with S.
            current = 1;
        }

        // An initial X sounds like S, and it is consumed here, so the X case in the loop only ever
        // sees a non-initial X.
        if (_word[0] == 'X')
        {
            Add("S");
            current = 1;
        }

        // Each branch must advance current by at least one, otherwise the loop would never end.
        while (current <= _last && (_primary.Length < MaxLength || _alternate.Length < MaxLength))
        {
            switch (_word[current])
            {
                case 'A':
                case 'E':
                case 'I':
                case 'O':
                case 'U':
                case 'Y':
                    // Vowels are coded only in the first position, and always as A, so ALAN gives
                    // ALN.
                    if (current == 0)
                    {
                        Add("A");
                    }
                    current++;
                    break;

                case 'B':
                    Add("P");
                    // A doubled letter is consumed as one sound, so BB yields a single P. The same
                    // pattern applies to F, K, N, Q, V and others below.
                    current += Char(current + 1) == 'B' ? 2 : 1;
                    break;

                case 'C':
                    current = EncodeC(current);
                    break;

                case 'D':
                    if (At(current, "DG"))
                    {
                        // DGE, DGI and DGY consume the vowel too (three characters), so EDGE gives
                        // AJ, while any other DG gives TK.
                        if (At(current + 2, "I", "E", "Y"))
                        {
                            // "EDGE", "BUDGET" ...
                            Add("J");
                            current += 3;
                        }
                        else
                        {
                            Add("TK");
                            current += 2;
                        }
                    }
                    else
                    {
                        Add("T");
                        current += At(current, "DT", "DD") ? 2 : 1;
                    }
                    break;

                case 'F':
                    Add("F");
                    current += Char(current + 1) == 'F' ? 2 : 1;
                    break;

                case 'G':
                    current = EncodeG(current);
                    break;

                case 'H':
                    // Keep H only when it acts as a vowel sound of its
                    // own, not the tail of a preceding C/S/T/G/etc.
                    // digraph.
                    if ((current == 0 || IsVowel(current - 1)) && IsVowel(current + 1))
                    {
                        Add("H");
                        current += 2;
                    }
                    else
                    {
                        current++;
                    }
                    break;

                case 'J':
                    current = EncodeJ(current);
                    break;

                case 'K':
                    Add("K");
                    current += Char(current + 1) == 'K' ? 2 : 1;
                    break;

                case 'L':
                    if (Char(current + 1) == 'L')
                    {
                        // && binds tighter than ||, so this is either LL two from the end inside
                        // ILLO, ILLA or ALLE, or ALLE in a word ending in A, O, AS or OS. For
                        // CABRILLO, LL starts at 5, which equals _last - 2, after an I, so the
                        // primary gets L and the alternate gets nothing.
                        if (current == _last - 2
                            && At(current - 1, "ILLO", "ILLA", "ALLE")
                            || (At(_last - 1, "AS", "OS") || At(_last, "A", "O")) && At(current - 1, "ALLE"))
                        {
                            Add("L", string.Empty);
                            current += 2;
                        }
                        else
                        {
                            current += 2;
                            Add("L");
                        }
                    }
                    else
                    {
                        current++;
                        Add("L");
                    }
                    break;

                case 'M':
                    Add("M");
                    // Skips the B of a trailing UMB or of UMBER, so THUMB yields no P, and also
                    // skips a doubled M.
                    current += (At(current - 1, "UMB") && (current + 1 == _last || At(current + 2, "ER"))) || Char(current + 1) == 'M' ? 2 : 1;
                    break;

                case 'N':
                    Add("N");
                    current += Char(current + 1) == 'N' ? 2 : 1;
                    break;

                case 'P':
                    if (Char(current + 1) == 'H')
                    {
                        Add("F");
                        current += 2;
                    }
                    else
                    {
                        Add("P");
                        current += At(current + 1, "P", "B") ? 2 : 1;
                    }
                    break;

                case 'Q':
                    Add("K");
                    current += Char(current + 1) == 'Q' ? 2 : 1;
                    break;

                case 'R':
                    // A final R after IE, in a word that is not Slavo-Germanic and not preceded by
                    // ME or MA, is dropped from the primary only. ROGIER's last R goes to the
                    // alternate alone.
                    if (current == _last && !_slavoGermanic && At(current - 2, "IE") && !At(current - 4, "ME", "MA"))
                    {
                        Add(string.Empty, "R");
                    }
                    else
                    {
                        Add("R");
                    }
                    current += Char(current + 1) == 'R' ? 2 : 1;
                    break;

                case 'S':
                    current = EncodeS(current);
                    break;

                case 'T':
                    current = EncodeT(current);
                    break;

                case 'V':
                    Add("F");
                    current += Char(current + 1) == 'V' ? 2 : 1;
                    break;

                case 'W':
                    current = EncodeW(current);
                    break;

                case 'X':
                    // A final X after IAU, EAU, AU or OU is silent, but the cursor still advances
                    // past it.
                    if (!(current == _last && (At(current - 3, "IAU", "EAU") || At(current - 2, "AU", "OU"))))
                    {
                        Add("KS");
                    }
                    current += At(current + 1, "C", "X") ? 2 : 1;
                    break;

                case 'Z':
                    if (Char(current + 1) == 'H')
                    {
                        // Chinese pinyin "ZH" is J; evaluated before
                        // the "ZO/ZI/ZA" check so the two can't collide.
                        Add("J");
                        current += 2;
                    }
                    else
                    {
                        // ZZO, ZZI and ZZA, or a Slavo-Germanic Z that is not initial and not
                        // after T, get the alternate TS. Any other Z codes as plain S.
                        if (At(current + 1, "ZO", "ZI", "ZA") || (_slavoGermanic && current > 0 && Char(current - 1) != 'T'))
                        {
                            Add("S", "TS");
                        }
                        else
                        {
                            Add("S");
                        }
                        current += Char(current + 1) == 'Z' ? 2 : 1;
                    }
                    break;

                // Anything that is not an uppercase Latin letter, such as a space or a lowercase
                // letter, is skipped without output.
                default:
                    current++;
                    break;
            }
        }
    }

    /// <summary>
    /// Tests the C rules in a fixed order and returns at the first match, so the earlier, more
    /// specific patterns take precedence over the generic K at the end.
    /// </summary>
    private int EncodeC(int i)
    {
        // Hard ACH after a consonant, unless followed by I, or by E outside BACHER or MACHER. For
        // MACHER, i is 2, M is not a vowel and the word starts with MACHER, so CH gives K.
        if (i > 1 && !IsVowel(i - 2) && At(i - 1, "ACH") && Char(i + 2) != 'I' && (Char(i + 2) != 'E' || At(i - 2, "BACHER", "MACHER")))
        {
            Add("K");
            return i + 2;
        }
        // Returning i + 2 consumes the C and the A, so CAESAR continues at E.
        if (i == 0 && At(i, "CAESAR"))
        {
            Add("S");
            return i + 2;
        }
        if (At(i, "CHIA"))
        {
            Add("K");
            return i + 2;
        }
        if (At(i, "CH"))
        {
            if (i > 0 && At(i, "CHAE"))
            {
                Add("K", "X");
                return i + 2;
            }
            if (i == 0 && (At(i + 1, "HARAC", "HARIS") || At(i + 1, "HOR", "HYM", "HIA", "HEM")) && !At(0, "CHORE"))
            {
                Add("K");
                return i + 2;
            }
            // CH is hard in Germanic prefixes, in ORCHES, ARCHIT and ORCHID, before T or S, and
            // before a consonant when it is initial or follows a vowel. Otherwise it is X/K
            // mid-word (K after an initial MC) and X at the start.
            if (At(0, "VAN ", "VON ")
                || At(0, "SCH")
                || At(i - 2, "ORCHES", "ARCHIT", "ORCHID")
                || At(i + 2, "T", "S")
                || ((i == 0 || At(i - 1, "A", "O", "U", "E")) && At(i + 2, "L", "R", "N", "M", "B", "H", "F", "V", "W")))
            {
                Add("K");
            }
            else if (i > 0)
            {
                if (At(0, "MC"))
                {
                    Add("K");
                }
                else
                {
                    Add("X", "K");
                }
            }
            else
            {
                Add("X");
            }
            return i + 2;
        }
        // CZ outside WICZ, as at the start of CZERNY, gives S with the alternate X.
        if (At(i, "CZ") && !At(i - 2, "WICZ"))
        {
            Add("S", "X");
            return i + 2;
        }
        // This matches C followed by CIA. In FOCACCIA, the C at 4 codes X and the cursor jumps to
        // 7, consuming the second C and the I.
        if (At(i + 1, "CIA"))
        {
            Add("X");
            return i + 3;
        }
        // CC is excluded when the word starts with M. Before I, E or H (but not HU), it codes KS
        // for an initial ACC or for UCCEE and UCCES, as in ACCIDENT and SUCCESS, and X otherwise,
        // consuming three characters.
        if (At(i, "CC") && !(i == 1 && _word[0] == 'M'))
        {
            if (At(i + 2, "I", "E", "H") && !At(i + 2, "HU"))
            {
                if ((i == 1 && Char(i - 1) == 'A') || At(i - 1, "UCCEE", "UCCES"))
                {
                    Add("KS");
                }
                else
                {
                    Add("X");
                }
                return i + 3;
            }
            Add("K");
            return i + 2;
        }
        if (At(i, "CK", "CG", "CQ"))
        {
            Add("K");
            return i + 2;
        }
        if (At(i, "CI", "CE", "CY"))
        {
            if (At(i, "CIO", "CIE", "CIA"))
            {
                Add("S", "X");
            }
            else
            {
                Add("S");
            }
            return i + 2;
        }

        // The fallback is hard C. A following C, K or Q is absorbed unless it starts CE or CI, so
        // that soft C is still coded as S. A space followed by C, Q or G is absorbed too.
        Add("K");
        if (At(i + 1, " C", " Q", " G"))
        {
            return i + 3;
        }
        if (At(i + 1, "C", "K", "Q") && !At(i + 1, "CE", "CI"))
        {
            return i + 2;
        }
        return i + 1;
    }

    /// <summary>
    /// Worked GH example: in HUGH, G at 2 has H two back, so nothing is added. In LAUGH, G at 3
    /// follows U with L three back, so it becomes F.
    /// </summary>
    private int EncodeG(int i)
    {
        if (Char(i + 1) == 'H')
        {
            if (i > 0 && !IsVowel(i - 1))
            {
                Add("K");
                return i + 2;
            }
            if (i == 0)
            {
                // GHISLANE / GHIRADELLI
                Add(Char(i + 2) == 'I' ? "J" : "K");
                return i + 2;
            }
            if ((i > 1 && At(i - 2, "B", "H", "D"))
                || (i > 2 && At(i - 3, "B", "H", "D"))
                || (i > 3 && At(i - 4, "B", "H")))
            {
                // Silent-GH contexts ("OUGHT", "HIGH", "HUGH", ...).
                return i + 2;
            }
            if (i > 2 && Char(i - 1) == 'U' && At(i - 3, "C", "G", "L", "R", "T"))
            {
                // "LAUGH", "COUGH" -> F
                Add("F");
            }
            else if (i > 0 && Char(i - 1) != 'I')
            {
                Add("K");
            }
            return i + 2;
        }

        // After a Slavo-Germanic check, GN gives KN/N right after an initial vowel, and otherwise
        // N/KN or KN. Both G and N are consumed.
        if (Char(i + 1) == 'N')
        {
            if (i == 1 && IsVowel(0) && !_slavoGermanic)
            {
                Add("KN", "N");
            }
            else if (!At(i + 2, "EY") && Char(i + 1) != 'Y' && !_slavoGermanic)
            {
                Add("N", "KN");
            }
            else
            {
                Add("KN");
            }
            return i + 2;
        }

        // GLI in a word that is not Slavo-Germanic gives KL/L, and only the G and L are consumed.
        if (At(i + 1, "LI") && !_slavoGermanic)
        {
            Add("KL", "L");
            return i + 2;
        }

        // An initial G before Y or any listed pair is ambiguous, so the primary gets K and the
        // alternate gets J.
        if (i == 0 && (Char(i + 1) == 'Y' || At(i + 1, "ES", "EP", "EB", "EL", "EY", "IB", "IL", "IN", "IE", "EI", "ER")))
        {
            Add("K", "J");
            return i + 2;
        }

        // GER and GY give K/J except in DANGER, RANGER and MANGER, after E or I, or inside RGY and
        // OGY.
        if ((At(i + 1, "ER") || Char(i + 1) == 'Y')
            && !At(0, "DANGER", "RANGER", "MANGER")
            && !At(i - 1, "E", "I")
            && !At(i - 1, "RGY", "OGY"))
        {
            Add("K", "J");
            return i + 2;
        }

        if (At(i + 1, "E", "I", "Y") || At(i - 1, "AGGI", "OGGI"))
        {
            if (At(0, "VAN ", "VON ") || At(0, "SCH") || At(i + 1, "ET"))
            {
                // Germanic/Dutch names keep the hard G.
                Add("K");
            }
            else if (At(i + 1, "IER"))
            {
                // French: "ROGIER" -> J
                Add("J");
            }
            else
            {
                Add("J", "K");
            }
            return i + 2;
        }

        Add("K");
        return Char(i + 1) == 'G' ? i + 2 : i + 1;
    }

    /// <summary>
    /// JOSE anywhere, or any J in a word beginning "SAN ", takes the Spanish H reading and advances
    /// only one character, leaving OSE to the normal rules.
    /// </summary>
    private int EncodeJ(int i)
    {
        if (At(i, "JOSE") || At(0, "SAN "))
        {
            // && binds tighter than ||, so plain H needs either an initial JOSE followed by a
            // space or a word starting "SAN ".
            if (i == 0 && Char(i + 4) == ' ' || At(0, "SAN "))
            {
                // "SAN JOSE" / "SAN JUAN"
                Add("H");
            }
            else
            {
                Add("J", "H");
            }
            return i + 1;
        }

        // An initial J gives J/A, a J between a vowel and A or O gives J/H, and a final J gives
        // J/nothing. Otherwise J is coded unless a listed consonant follows or S, K or L precedes,
        // in which case nothing is added.
        if (i == 0 && !At(i, "JOSE"))
        {
            Add("J", "A");
        }
        else if (IsVowel(i - 1) && !_slavoGermanic && (Char(i + 1) is 'A' or 'O'))
        {
            // "MAJOR" -> J/H
            Add("J", "H");
        }
        else if (i == _last)
        {
            Add("J", string.Empty);
        }
        else if (!At(i + 1, "L", "T", "K", "S", "N", "M", "B", "Z") && !At(i - 1, "S", "K", "L"))
        {
            Add("J");
        }

        return Char(i + 1) == 'J' ? i + 2 : i + 1;
    }

    /// <summary>
    /// Tests the S rules in order, from the silent S of ISL and YSL down to plain S, and returns
    /// the position after whatever the matching rule consumed.
    /// </summary>
    private int EncodeS(int i)
    {
        if (At(i - 1, "ISL", "YSL"))
        {
            // Silent S in "ISLAND", "YSLETA" ...
            return i + 1;
        }

        if (i == 0 && At(i, "SUGAR"))
        {
            // Special case: "SUGAR" starting with S
            Add("X", "S");
            return i + 1;
        }

        if (At(i, "SH"))
        {
            // German & Anglicized names
            Add(At(i + 1, "HEIM", "HOEK", "HOLM", "HOLZ") ? "S" : "X");
            return i + 2;
        }

        if (At(i, "SIO", "SIA") || At(i, "SIAN"))
        {
            // Italian & Armenian
            Add("S", _slavoGermanic ? "S" : "X");
            return i + 3;
        }

        // An initial S before M, N, L or W, or an S before Z, gives S/X. Only in the SZ case is
        // the Z consumed as well.
        if ((i == 0 && At(i + 1, "M", "N", "L", "W")) || At(i + 1, "Z"))
        {
            Add("S", "X");
            return At(i + 1, "Z") ? i + 2 : i + 1;
        }

        // Every SC branch returns i + 3, consuming the letter after SC. At i = 0, the absolute
        // index 3 used below is the letter right after SCH.
        if (At(i, "SC"))
        {
            // Schlesinger's rule
            if (Char(i + 2) == 'H')
            {
                if (At(i + 3, "OO", "ER", "EN", "UY", "ED", "EM"))
                {
                    // "SCHOENER"
                    Add(At(i + 3, "ER", "EN") ? "X" : "SK", "SK");
                }
                else if (i == 0 && !IsVowel(3) && Char(3) != 'W')
                {
                    Add("X", "S");
                }
                else
                {
                    Add("X");
                }
                return i + 3;
            }

            Add(At(i + 2, "I", "E", "Y") ? "S" : "SK");
            return i + 3;
        }

        // A final S after AI or OI, as in FRANCOIS, goes to the alternate only.
        if (i == _last && At(i - 2, "AI", "OI"))
        {
            // French "AIS", "OIS" are silent.
            Add(string.Empty, "S");
        }
        else
        {
            Add("S");
        }

        // SS and SZ are consumed together, so the second letter is not coded again.
        return At(i + 1, "S", "Z") ? i + 2 : i + 1;
    }

    /// <summary>
    /// TION, TIA and TCH all code X and skip three characters, so the N of TION is still encoded.
    /// </summary>
    private int EncodeT(int i)
    {
        if (At(i, "TION") || At(i, "TIA", "TCH"))
        {
            Add("X");
            return i + 3;
        }

        if (At(i, "TH", "TTH"))
        {
            // "-OM-" and "-AM-" are Germanic; "VAN ", "VON ", "SCH"
            // are Dutch/Flemish -- use plain T instead of TH.
            if (At(i + 2, "OM", "AM") || At(0, "VAN ", "VON ") || At(0, "SCH"))
            {
                Add("T");
            }
            else
            {
                // The primary gets "0" and the alternate gets T. The H is consumed, so it never
                // reaches the H rule.
                Add("0", "T");
            }
            return i + 2;
        }

        Add("T");
        return At(i + 1, "T", "D") ? i + 2 : i + 1;
    }

    /// <summary>
    /// The initial-W branch below does not return, so the same W can also meet the final-W and WICZ
    /// checks. A W that matches no rule is silent.
    /// </summary>
    private int EncodeW(int i)
    {
        if (At(i, "WR"))
        {
            // "WR" -> R
            Add("R");
            return i + 2;
        }

        if (i == 0 && (IsVowel(i + 1) || At(i, "WH")))
        {
            // Wasserman should match Vasserman ...
            Add("A", IsVowel(i + 1) ? "F" : "A");
        }

        // For ARNOW, the final W after O adds F to the alternate only, giving ARN and ARNF.
        if ((i == _last && IsVowel(i - 1))
            || At(i - 1, "EWSKI", "EWSKY", "OWSKI", "OWSKY")
            || At(0, "SCH"))
        {
            // ... and Arnow should match Arnoff
            Add(string.Empty, "F");
            return i + 1;
        }

        if (At(i, "WICZ", "WITZ"))
        {
            // Polish: "FILIPOWICZ"
            Add("TS", "FX");
            return i + 4;
        }

        return i + 1;
    }

    /// <summary>
    /// Passing an empty string for one side of the two-argument form is how the rules make the
    /// primary and alternate codes diverge.
    /// </summary>
    private void Add(string both) => Add(both, both);

    private void Add(string primary, string alternate)
    {
        _primary.Append(primary);
        _alternate.Append(alternate);
    }

    /// <summary>
    /// Out-of-range positions read as '\0', which equals no letter, so a look-ahead past the end is
    /// simply false.
    /// </summary>
    private char Char(int index) => index < 0 || index > _last ? '\0' : _word[index];

    private bool IsVowel(int index) => Char(index) is 'A' or 'E' or 'I' or 'O' or 'U' or 'Y';

    /// <summary>
    /// True if any option matches ordinally starting at start. A negative start, or an option that
    /// would run past the end, counts as no match.
    /// </summary>
    private bool At(int start, params ReadOnlySpan<string> options)
    {
        if (start < 0)
        {
            return false;
        }

        foreach (string option in options)
        {
            if (start + option.Length <= _word.Length
                && string.CompareOrdinal(_word, start, option, 0, option.Length) == 0)
            {
                return true;
            }
        }
        return false;
    }
}
