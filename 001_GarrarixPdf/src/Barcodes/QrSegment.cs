using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Garrarix.Pdf.Barcodes;

// One run of characters encoded one way. Mixing modes in the right places makes a symbol smaller than any
// single mode can be, which matters because a QR code's size steps are coarse.

/// <summary>One run of a QR symbol's data, encoded in one mode.</summary>
public sealed class QrSegment
{
    // The largest that any symbol holds, version 40 at level L in digits alone: 7089 characters.
    internal const int MaxCodePoints = 7089;

    /// <summary>
    /// The ECI assignment means something only in Eci mode; every other mode leaves it at 0.
    /// </summary>
    private QrSegment(QrMode mode, byte[] data, int characters, int eci = 0)
    {
        Mode = mode;
        Data = data;
        Characters = characters;
        EciAssignment = eci;
    }

    internal QrMode Mode { get; }

    // The run's own bytes: ASCII for the numeric and alphanumeric modes, Shift JIS pairs for Kanji, none for an ECI.
    internal byte[] Data { get; }

    // Counted in the mode's own way (characters, or byte pairs for Kanji).
    internal int Characters { get; }

    internal int EciAssignment { get; }

    internal bool IsEci => Mode == QrMode.Eci;

    // ----------------------- Modes -----------------------

    /// <summary>
    /// Decimal digits — three of them to every ten bits, so a number string is by far the densest a symbol
    /// gets at all.
    /// </summary>
    public static QrSegment Numeric(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        // IsAsciiDigit, so digits from other scripts are refused, and the ASCII bytes hold one
        // byte per character.
        if (!digits.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("A numeric QR segment holds the digits 0 to 9 only.", nameof(digits));
        }

        return new(QrMode.Numeric, Encoding.ASCII.GetBytes(digits), digits.Length);
    }

    /// <summary>Digits, capital letters A to Z, and space, <c>$ % * + - . / :</c> — eleven bits per two.</summary>
    public static QrSegment Alphanumeric(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!text.All(IsAlphanumeric))
        {
            throw new ArgumentException("An alphanumeric QR segment holds digits, capital letters A to Z, space and $%*+-./: only.", nameof(text));
        }

        return new(QrMode.Alphanumeric, Encoding.ASCII.GetBytes(text), text.Length);
    }

    /// <summary>Eight bits per byte, and the only mode that says what the characters are through an ECI in front.</summary>
    public static QrSegment Bytes(ReadOnlySpan<byte> data)
        => new(QrMode.Byte, data.ToArray(), data.Length);

    /// <summary>
    /// Keeps the caller's array as it is, without the copy Bytes makes, so the array must not
    /// change afterwards.
    /// </summary>
    internal static QrSegment OwnedBytes(byte[] data) => new(QrMode.Byte, data, data.Length);

    /// <summary>Thirteen bits per character, two Shift JIS bytes apiece — the Japanese context's own mode.</summary>
    public static QrSegment Kanji(ReadOnlySpan<byte> shiftJis)
    {
        if (shiftJis.Length % 2 != 0)
        {
            throw new ArgumentException("A Kanji QR segment is Shift JIS byte pairs, so its length is even.", nameof(shiftJis));
        }

        // Every pair is checked here, so AppendTo never meets the −1 that KanjiValue gives for a
        // pair outside the ranges.
        for (int i = 0; i < shiftJis.Length; i += 2)
            if (KanjiValue(shiftJis[i], shiftJis[i + 1]) < 0)
            {
                throw new ArgumentException($"The Shift JIS pair 0x{shiftJis[i]:X2}{shiftJis[i + 1]:X2} at byte {i} is not in the Kanji ranges 0x8140–0x9FFC and 0xE040–0xEBBF.", nameof(shiftJis));
            }

        return new(QrMode.Kanji, shiftJis.ToArray(), shiftJis.Length / 2);
    }

    /// <summary>
    /// Switches the interpretation of the bytes that follow — 26, for instance, asks for UTF-8.
    /// </summary>
    public static QrSegment Eci(int assignment)
    {
        // 999 999 fits in the 21 value bits of the longest, 24-bit form.
        if (assignment is < 0 or > 999_999)
        {
            throw new ArgumentOutOfRangeException(nameof(assignment), assignment, "An ECI assignment number is between 0 and 999 999.");
        }

        return new(QrMode.Eci, Array.Empty<byte>(), 0, assignment);
    }

    public override string ToString() => IsEci ? $"ECI {EciAssignment}" : $"{Mode}, {Characters} characters";

    // ----------------------- Construction -----------------------

    internal static bool IsAlphanumeric(char c)
        => "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:".Contains(c, StringComparison.Ordinal);

    // The thirteen-bit value of a Shift JIS pair in the two Kanji ranges, or -1 for any other pair.
    internal static int KanjiValue(byte high, byte low)
    {
        // 0x935F gives 0x121F, then 0x12 × 0xC0 + 0x1F = 0xD9F. The highest pair, 0xEBBF, gives
        // 0x1FFF, the largest 13-bit value.
        int shiftJis = high << 8 | low;
        int position;
        // The trailing byte is checked first, so a pair such as 0x817F is refused even though it
        // lies inside the first range.
        if (low is < 0x40 or > 0xFC or 0x7F)
        {
            return -1;      // Trailing byte out of range.
        }
        else if (shiftJis is >= 0x8140 and <= 0x9FFC)
        {
            position = shiftJis - 0x8140;
        }
        else if (shiftJis is >= 0xE040 and <= 0xEBBF)
        {
            // Subtracting 0xC140 makes the second range continue the numbering: 0x9FFC gives
            // 0x173C and 0xE040 gives 0x1740.
            position = shiftJis - 0xC140;
        }
        else
        {
            return -1;
        }

        // Each lead byte takes 0xC0 values, because the trailing bytes 0x40 to 0xFC span fewer
        // than that.
        return (position >> 8) * 0xC0 + (position & 0xFF);
    }

    // The bits this segment's data takes, without its mode indicator and character count.
    internal int DataBits => Mode switch
    {
        QrMode.Numeric => Characters / 3 * 10 + (Characters % 3 == 0 ? 0 : Characters % 3 == 1 ? 4 : 7),
        QrMode.Alphanumeric => Characters / 2 * 11 + (Characters % 2) * 6,
        QrMode.Byte => Characters * 8,
        QrMode.Kanji => Characters * 13,
        _ => EciAssignment < 128 ? 8 : EciAssignment < 16384 ? 16 : 24,       // The assignment number itself.
    };

    internal void AppendTo(QrBitWriter bits, int indicator, int indicatorBits, int countBits)
    {
        bits.Append(indicator, indicatorBits);

        // An ECI carries the indicator and the assignment only, with no character count.
        if (IsEci)
        {
            int n = EciAssignment;
            if (n < 0x80)
            {
                bits.Append(n, 8);
            }
            else if (n < 0x4000)
            {
                // The leading 10 or 110 says how long the assignment is; 0x4000 is the first value
                // that no longer fits in 14 bits.
                bits.Append(0x8000 | n, 16);
            }
            else
            {
                bits.Append(0xC00000 | n, 24);
            }

            return;
        }

        bits.Append(Characters, countBits);
        byte[] data = Data;

        switch (Mode)
        {
            case QrMode.Numeric:
                for (int i = 0; i < data.Length; i += 3)
                {
                    // Three digits take 10 bits, and a last group of one or two takes 4 or 7.
                    int n = Math.Min(3, data.Length - i), v = 0;
                    for (int j = 0; j < n; j++)
                    {
                        v = v * 10 + (data[i + j] - '0');
                    }

                    bits.Append(v, n * 3 + 1);
                }

                break;

            case QrMode.Alphanumeric:
                for (int i = 0; i < data.Length; i += 2)
                {
                    // Each character is its index in the 45-character table. A pair gives a × 45 +
                    // b, at most 2024, which fits in 11 bits.
                    int a = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:".IndexOf((char)data[i], StringComparison.Ordinal);
                    if (i + 1 < data.Length)
                    {
                        bits.Append(a * 45 + "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:".IndexOf((char)data[i + 1], StringComparison.Ordinal), 11);
                    }
                    else
                    {
                        bits.Append(a, 6);
                    }
                }

                break;

            case QrMode.Kanji:
                for (int i = 0; i < data.Length; i += 2)
                {
                    bits.Append(KanjiValue(data[i], data[i + 1]), 13);
                }

                break;

            default:
                foreach (byte b in data)
                {
                    bits.Append(b, 8);
                }

                break;
        }
    }

    // ----------------------- Splitting text -----------------------

    // The encoding `QrCode.Encode(string)` uses: the optimal split of the text into modes, with byte runs
    // in UTF-8. Text that is not all ASCII gets an ECI assignment 26 in front, and where Kanji mode is
    // available and the text maps to Shift JIS, that split is taken instead whenever it is shorter.
    internal static List<QrSegment> FromText(string text, int version, bool kanji = true)
    {
        // Only text outside ASCII gets the ECI in front.
        bool latin = Ascii.IsValid(text);

        // A header is the 4-bit mode indicator plus the count field this version gives the mode.
        List<QrSegment> segments = Split(text,
            mode => 4 + QrCode.CountBits(mode, version),
            rune => rune.Utf8SequenceLength,
            Encoding.UTF8);

        if (!latin)
        {
            segments.Insert(0, Eci(26));
            if (kanji && QrKanjiTable.IsSupported)
            {
                List<QrSegment> shiftJis = FromKanjiText(text, version);
                // Both totals are whole streams, the UTF-8 one with its ECI included; a tie keeps
                // the UTF-8 split.
                if (shiftJis != null && QrCode.Bits(shiftJis, version) < QrCode.Bits(segments, version))
                {
                    return shiftJis;
                }
            }
        }

        return segments;
    }

    // The Shift JIS split, where every non-ASCII character has a Kanji-mode value; null where the text
    // holds a character that has none.
    private static List<QrSegment> FromKanjiText(string text, int version)
    {
        if (!IsKanjiText(text))
        {
            return null;
        }

        return SplitKanji(text, mode => 4 + QrCode.CountBits(mode, version));
    }

    internal static bool IsKanjiText(string text)
    {
        foreach (Rune rune in text.EnumerateRunes())
        {
            // Checked before the table lookup, because these two are ASCII and would otherwise
            // pass.
            if (rune.Value == '\\' || rune.Value == '~')
            {
                return false;     // ¥ and ‾ in the Shift JIS code page, not backslash and tilde.
            }

            if (!rune.IsAscii && QrKanjiTable.ShiftJis(rune.Value) == 0)
            {
                return false;     // Including U+FFFD: no character at all.
            }
        }

        return true;
    }

    // ASCII characters may go in byte mode as single Latin-1 bytes; every other character has to go in
    // Kanji mode as its Shift JIS pair.
    private static List<QrSegment> SplitKanji(string text, Func<QrMode, int> headerBits)
        => Split(text, headerBits, rune => rune.IsAscii ? 1 : 0, Encoding.Latin1, rune => QrKanjiTable.ShiftJis(rune.Value));

    // The micro symbols' variant of it: Latin-1 bytes where the text is Latin-1, or the Shift JIS split
    // where that is possible and shorter. Null where neither can take the text.
    internal static List<QrSegment> FromMicroText(string text, int version)
    {
        int Header(QrMode mode) => MicroQrCode.HeaderBits(mode, version);

        // Every Latin-1 character is one byte.
        List<QrSegment> latin = IsLatin1(text)
            ? Split(text, Header, _ => 1, Encoding.Latin1)
            : null;

        if (!Ascii.IsValid(text) && QrKanjiTable.IsSupported && IsKanjiText(text))
        {
            List<QrSegment> kanji = SplitKanji(text, Header);
            // A Kanji split that Bits gives no count for is never taken; a Latin-1 split without a
            // count loses to any Kanji split that has one.
            if (kanji != null && MicroQrCode.Bits(kanji, version) is { } kanjiBits
                && (latin == null || MicroQrCode.Bits(latin, version) is not { } latinBits || kanjiBits < latinBits))
            {
                return kanji;
            }
        }

        return latin;
    }

    internal static bool IsLatin1(string text) => !text.AsSpan().ContainsAnyExceptInRange('\0', 'ÿ');

    // The rectangular micro symbols' splitting: UTF-8 behind an ECI as the full symbols take it, or the
    // Shift JIS split where that is possible and shorter.
    internal static List<QrSegment> FromRectangularText(string text, int size)
    {
        int Header(QrMode mode) => RectangularMicroQrCode.HeaderBits(mode, size);

        List<QrSegment> segments = Split(text, Header, rune => rune.Utf8SequenceLength, Encoding.UTF8);
        if (!Ascii.IsValid(text))
        {
            segments.Insert(0, Eci(26));

            if (QrKanjiTable.IsSupported && IsKanjiText(text) && SplitKanji(text, Header) is { } kanji
                && RectangularMicroQrCode.Bits(kanji, size) is { } kanjiBits
                && (RectangularMicroQrCode.Bits(segments, size) is not { } byteBits || kanjiBits < byteBits))
            {
                return kanji;
            }
        }

        return segments;
    }

    // The optimal split into runs, byte runs in `bytes` and Kanji runs as the Shift JIS pairs `kanji` gives.
    // A character no mode can take fails it with null: there's no stream that encodes it at all.
    private static List<QrSegment> Split(string text, Func<QrMode, int> headerBits, Func<Rune, int> byteLength, Encoding bytes, Func<Rune, ushort> kanji = null)
    {
        List<QrSegment> segments = [];
        if (text.Length == 0)
        {
            // Empty text still gives one byte segment, with a count of zero.
            segments.Add(QrSegment.Bytes(default));
            return segments;
        }

        // A symbol holds at most 7089 characters, so a text with more scalar values than that is more than
        // any QR code takes: refused outright.
        RefuseLongerThanAnySymbol(text);

        // By scalar value, so a surrogate pair is one character and one step of the cost search.
        List<Rune> points = new(text.Length);
        foreach (Rune point in text.EnumerateRunes())
        {
            points.Add(point);
        }

        QrMode[] modes = OptimalModes(points, headerBits, byteLength, kanji);
        if (modes is null)
        {
            return null;
        }

        int start = 0;
        for (int i = 1; i <= points.Count; i++)
        {
            // The first test short-circuits, so modes[i] is only read while i < Count; the last
            // run is written out at i == Count.
            if (i >= points.Count || modes[i] != modes[start])
            {
                if (modes[start] == QrMode.Kanji)
                {
                    // Kanji bytes as the characters' Shift JIS encoding, from the Kanji table.
                    byte[] jis = new byte[(i - start) * 2];
                    for (int j = start; j < i; j++)
                    {
                        // kanji is never null here: without it the Kanji header is −1 and that
                        // mode is never chosen.
                        ushort code = kanji(points[j]);
                        jis[(j - start) * 2] = (byte)(code >> 8);
                        jis[(j - start) * 2 + 1] = (byte)code;
                    }

                    segments.Add(new(QrMode.Kanji, jis, i - start));
                }
                else
                {
                    StringBuilder run = new();
                    for (int j = start; j < i; j++)
                    {
                        run.Append(points[j].ToString());
                    }

                    string sub = run.ToString();
                    segments.Add(modes[start] switch
                    {
                        QrMode.Numeric => QrSegment.Numeric(sub),
                        QrMode.Alphanumeric => QrSegment.Alphanumeric(sub),
                        _ => QrSegment.Bytes(bytes.GetBytes(sub)),
                    });
                }

                start = i;
            }
        }

        return segments;
    }

    // Refuses a text of more scalar values than any symbol holds; a text no longer than that in UTF-16
    // units passes without counting.
    internal static void RefuseLongerThanAnySymbol(string text)
    {
        // 7090 UTF-16 units holding one surrogate pair are 7089 scalars, so the count below still
        // lets them through.
        if (text.Length <= MaxCodePoints)
        {
            return;          // A scalar never occupies fewer than one unit.
        }

        int count = 0;
        foreach (Rune _ in text.EnumerateRunes())
        {
            if (++count > MaxCodePoints)
            {
                throw new ArgumentException(
                    $"The text has more than {MaxCodePoints} characters, more than any QR code holds (version 40, level L, digits only). Shorten it or split it over several symbols.",
                    nameof(text));
            }
        }
    }

    // The whole-stream optimum: for each character, the cheapest total over every mode the character can be
    // coded in, counted in sixths of a bit, with a mode's header paid at every switch into it. Returns null
    // where no mode can take a character.
    private static QrMode[] OptimalModes(List<Rune> points, Func<QrMode, int> headerBits, Func<Rune, int> byteLength, Func<Rune, ushort> kanji)
    {
        // The order matters for ties in the final pick: at equal whole-bit cost the mode listed
        // first wins.
        QrMode[] modes = [QrMode.Byte, QrMode.Alphanumeric, QrMode.Numeric, QrMode.Kanji];
        long[] start = new long[modes.Length];
        for (int m = 0; m < modes.Length; m++)
        {
            // A mode the symbol can't use at all is out, not zero-cost.
            int header = modes[m] == QrMode.Kanji && kanji == null ? -1 : headerBits(modes[m]);
            // long.MaxValue / 4 marks a mode as unreachable: large enough never to win, small
            // enough that adding a header and a character cost cannot overflow.
            start[m] = header < 0 ? long.MaxValue / 4 : header * 6L;
        }

        int n = points.Count;
        long[] cost = (long[])start.Clone();
        int[,] previous = new int[n, modes.Length];

        for (int i = 0; i < n; i++)
        {
            Rune rune = points[i];
            long[] next = new long[modes.Length];

            for (int m = 0; m < modes.Length; m++)
            {
                next[m] = long.MaxValue / 4;
                // In sixths of a bit: a byte is 48, a Kanji character 78, an alphanumeric
                // character 33 (5.5 bits) and a digit 20, so three digits cost 60, ten bits.
                long char6 = modes[m] switch
                {
                    QrMode.Byte when start[m] < long.MaxValue / 4 && byteLength(rune) > 0 => byteLength(rune) * 8L * 6L,
                    QrMode.Kanji when start[m] < long.MaxValue / 4 && kanji(rune) != 0 => 13L * 6L,
                    QrMode.Alphanumeric when start[m] < long.MaxValue / 4 && rune.IsAscii && IsAlphanumeric((char)rune.Value) => 11L * 3L,
                    QrMode.Numeric when start[m] < long.MaxValue / 4 && rune.IsAscii && char.IsAsciiDigit((char)rune.Value) => 10L * 2L,
                    _ => long.MaxValue / 4,
                };

                if (char6 == long.MaxValue / 4)
                {
                    continue;
                }

                for (int p = 0; p < modes.Length; p++)
                {
                    if (cost[p] >= long.MaxValue / 4)
                    {
                        continue;
                    }

                    // Switching mode rounds up to whole bits and pays the new mode's header;
                    // staying costs char6 sixths of a bit.
                    long move = p != m ? (cost[p] + 5) / 6 * 6 + start[m] : cost[p];
                    if (i == 0)
                    {
                        move = start[m];              // The first character costs only its mode's header.
                    }

                    // Leaving numeric after two digits rounds 40 sixths up to 42, the seven bits a
                    // two-digit group really takes. At equal cost, staying in the same mode wins,
                    // which keeps the runs fewer.
                    if (move + char6 < next[m] || (move + char6 == next[m] && p == m))
                    {
                        next[m] = move + char6;
                        previous[i, m] = p;
                    }
                }
            }

            cost = next;
        }

        // Compared in whole bits rounded up, since the stream can only end on a whole bit.
        int best = 0;
        for (int m = 1; m < modes.Length; m++)
            if ((cost[m] + 5) / 6 < (cost[best] + 5) / 6)
            {
                best = m;
            }

        if (cost[best] >= long.MaxValue / 4)
        {
            return null;      // A character no mode can take.
        }

        QrMode[] chosen = new QrMode[n];
        // Walks the recorded predecessors back from the cheapest final mode.
        for (int i = n - 1; i >= 0; i--)
        {
            chosen[i] = modes[best];
            best = previous[i, best];
        }

        return chosen;
    }
}
