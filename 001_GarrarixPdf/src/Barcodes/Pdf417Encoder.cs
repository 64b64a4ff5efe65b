/*
 * Turns a byte span into PDF417 data codewords by cutting it into runs and choosing a compaction
 * mode for each run. Encode walks the data and tests three things in order: a long digit run goes
 * to numeric compaction, then a text run to text compaction, and anything else to byte compaction.
 * The running mode and text submode are carried between runs, so that latches are only emitted
 * when the mode actually changes. Text compaction collects pairs of 0–29 values through TextPairs.
 * Byte compaction and numeric compaction each convert groups of the input to base 900.
 */
using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
///   Turns data into PDF417 codewords: text, byte and numeric compaction, and
///   the extended channel interpretation that names a character set.
/// </summary>
internal static class Pdf417Encoder
{
    /// <summary>The ECI value that names UTF-8.</summary>
    public const int Utf8Eci = 26;

    // Latch values, from ISO/IEC 15438.
    private const int LatchText = 900;
    private const int LatchByte = 901;
    private const int LatchNumeric = 902;
    private const int ShiftByte = 913;
    private const int LatchByteSix = 924;
    private const int EciCharacterSet = 927;

    // Compaction modes.
    private enum Mode
    {
        Text,
        Byte,
        Numeric,
    }

    // Text compaction submodes.
    private enum Submode
    {
        Alpha,
        Lower,
        Mixed,
        Punctuation,
    }

    // The shortest runs of digits and of text worth a mode of their own.
    private const int MinNumeric = 13;
    private const int MinText = 5;

    /// <summary>
    /// A character's index in this string is its value in the Mixed submode; space is not listed
    /// because it is coded as 26 in every submode.
    /// </summary>
    private const string Mixed = "0123456789&\r\t,:#-.$/+%*=^";
    /// <summary>
    /// A character's index in this string is its value in the Punctuation submode, and also the
    /// value sent after a shift to punctuation.
    /// </summary>
    private const string Punctuation = ";<>@[\\]_`~!\r\t,:\n-.$/\"|*()?{}'";

    /// <summary>
    /// These values mean different things depending on the submode. For example, 27 is a latch to
    /// Lower in Alpha, a shift to Alpha in Lower, and a latch to Lower in Mixed.
    /// </summary>
    private const int Space = 26;
    private const int LatchLower = 27;
    private const int LatchMixed = 28;
    private const int ShiftAlpha = 27;
    private const int LatchPunctuation = 25;
    private const int MixedLatchAlpha = 28;
    private const int MixedLatchLower = 27;
    private const int ShiftPunctuation = 29;
    private const int PunctuationLatchAlpha = 29;

    /// <summary>Encodes data to PDF417 codewords.</summary>
    /// <param name="data">The data.</param>
    /// <param name="eci">The extended channel interpretation to announce, or <see langword="null"/> for none.</param>
    /// <returns>The codewords, excluding the length descriptor and error correction.</returns>
    public static List<int> Encode(ReadOnlySpan<byte> data, int? eci)
    {
        var codewords = new List<int>(data.Length + 4);
        // The ECI codeword and its value are written before any data, so they apply to everything
        // that follows.
        if (eci is { } set)
        {
            codewords.Add(EciCharacterSet);
            codewords.Add(set);
        }

        // Encoding starts as if already in text mode and in the Alpha submode, so a first text run
        // adds no latch.
        var mode = Mode.Text;
        var submode = Submode.Alpha;
        var i = 0;

        while (i < data.Length)
        {
            var digits = Digits(data, i);
            if (digits >= MinNumeric)
            {
                codewords.Add(LatchNumeric);
                EncodeNumeric(data.Slice(i, digits), codewords);
                mode = Mode.Numeric;
                i += digits;
                continue;
            }

            var text = TextLength(data, i);
            // A short text run is still encoded as text when it ends the data, or when text mode
            // is already active and so no latch is needed.
            if (text >= MinText || (text > 0 && (i + text == data.Length || mode == Mode.Text)))
            {
                var start = codewords.Count;
                if (mode != Mode.Text)
                {
                    codewords.Add(LatchText);
                }

                // After a latch to text, the submode starts from Alpha; it continues from the
                // previous submode only when text mode is still active.
                var endedIn = EncodeText(data.Slice(i, text),
                    mode == Mode.Text ? submode : Submode.Alpha, codewords);

                // When byte compaction would take fewer codewords than the
                // text did, use it instead.
                var cost = codewords.Count - start;
                // This is the byte compaction cost: one latch, five codewords per six bytes, and
                // one codeword per leftover byte. For example, 12 characters cost 1 + 10 + 0 = 11,
                // so text that took 12 or more codewords is encoded again as bytes.
                if ((1 + (text / 6 * 5) + (text % 6)) < cost)
                {
                    codewords.RemoveRange(start, cost);
                    EncodeBytes(data.Slice(i, text), codewords);
                    mode = Mode.Byte;
                }
                else
                {
                    mode = Mode.Text;
                    // The returned submode is remembered so that the next text run carries on
                    // without latching again.
                    submode = endedIn;
                }

                i += text;
                continue;
            }

            var bytes = ByteLength(data, i);
            // When a single byte is found in text mode, it is shifted in with 913, which adds no
            // latch and stays in text mode.
            if (bytes == 1 && mode == Mode.Text)
            {
                codewords.Add(ShiftByte);
                codewords.Add(data[i]);
            }
            else
            {
                EncodeBytes(data.Slice(i, bytes), codewords);
                mode = Mode.Byte;
            }

            // ByteLength always returns at least 1 here, so the loop always moves forward.
            i += bytes;
        }

        return codewords;
    }

    private static bool IsText(byte b)
    {
        return b is (>= 32 and <= 126) or 9 or 10 or 13;
    }

    private static bool IsDigit(byte b)
    {
        return b is >= 0x30 and <= 0x39;
    }

    private static int Digits(ReadOnlySpan<byte> data, int start)
    {
        var end = start;
        while (end < data.Length && IsDigit(data[end]))
        {
            end++;
        }

        return end - start;
    }

    private static int TextLength(ReadOnlySpan<byte> data, int start)
    {
        var end = start;
        while (end < data.Length)
        {
            // Digit runs shorter than MinNumeric are counted as text, since every digit is also a
            // Mixed character.
            var digits = Digits(data, end);
            if (digits >= MinNumeric)
            {
                break;
            }

            if (digits > 0)
            {
                end += digits;
                continue;
            }

            if (!IsText(data[end]))
            {
                break;
            }

            end++;
        }

        return end - start;
    }

    private static int ByteLength(ReadOnlySpan<byte> data, int start)
    {
        var end = start;
        while (end < data.Length)
        {
            // The check starts one position past the start, because the run at start itself was
            // already found too short for numeric or text compaction; this also makes the result
            // at least 1.
            if (end > start && (Digits(data, end) >= MinNumeric || TextLength(data, end) >= MinText))
            {
                break;
            }

            end++;
        }

        return end - start;
    }

    // Text compaction packs two characters to a codeword; submodes are
    // switched to with latches that shift or permanently change.
    private static Submode EncodeText(ReadOnlySpan<byte> text, Submode submode, List<int> codewords)
    {
        var pairs = new TextPairs(codewords);

        for (var i = 0; i < text.Length;)
        {
            var c = (char)text[i];
            switch (submode)
            {
                case Submode.Alpha when c is >= 'A' and <= 'Z' or ' ':
                    pairs.Add(c == ' ' ? Space : c - 'A');
                    i++;
                    break;
                // For a lowercase letter, a latch to Lower is added without consuming the
                // character; the next pass encodes it in the new submode.
                case Submode.Alpha when c is >= 'a' and <= 'z':
                    pairs.Add(LatchLower);
                    submode = Submode.Lower;
                    break;
                case Submode.Alpha when Mixed.Contains(c, StringComparison.Ordinal):
                    pairs.Add(LatchMixed);
                    submode = Submode.Mixed;
                    break;
                case Submode.Alpha:
                    // The value 29 shifts to Punctuation for one character, and the submode stays
                    // as it was.
                    pairs.Add(29);
                    pairs.Add(Punctuation.IndexOf(c, StringComparison.Ordinal));
                    i++;
                    break;

                case Submode.Lower when c is >= 'a' and <= 'z' or ' ':
                    pairs.Add(c == ' ' ? Space : c - 'a');
                    i++;
                    break;
                case Submode.Lower when c is >= 'A' and <= 'Z':
                    pairs.Add(ShiftAlpha);
                    pairs.Add(c - 'A');
                    i++;
                    break;
                case Submode.Lower when Mixed.Contains(c, StringComparison.Ordinal):
                    pairs.Add(LatchMixed);
                    submode = Submode.Mixed;
                    break;
                case Submode.Lower:
                    pairs.Add(29);
                    pairs.Add(Punctuation.IndexOf(c, StringComparison.Ordinal));
                    i++;
                    break;

                case Submode.Mixed when c == ' ':
                    pairs.Add(Space);
                    i++;
                    break;
                case Submode.Mixed when Mixed.IndexOf(c, StringComparison.Ordinal) is var index and >= 0:
                    pairs.Add(index);
                    i++;
                    break;
                case Submode.Mixed when c is >= 'A' and <= 'Z':
                    pairs.Add(MixedLatchAlpha);
                    submode = Submode.Alpha;
                    break;
                case Submode.Mixed when c is >= 'a' and <= 'z':
                    pairs.Add(MixedLatchLower);
                    submode = Submode.Lower;
                    break;
                // Mixed latches to Punctuation only when the following character exists in
                // Punctuation alone; in every other case a single punctuation character is
                // shifted.
                case Submode.Mixed when i + 1 < text.Length && IsPunctuationOnly((char)text[i + 1]):
                    pairs.Add(LatchPunctuation);
                    submode = Submode.Punctuation;
                    break;
                case Submode.Mixed:
                    pairs.Add(ShiftPunctuation);
                    pairs.Add(Punctuation.IndexOf(c, StringComparison.Ordinal));
                    i++;
                    break;

                default:
                    if (Punctuation.IndexOf(c, StringComparison.Ordinal) is var p and >= 0)
                    {
                        pairs.Add(p);
                        i++;
                    }
                    else
                    {
                        // Punctuation has no value for letters, digits or space, so the encoder
                        // latches back to Alpha and tries the character again.
                        pairs.Add(PunctuationLatchAlpha);
                        submode = Submode.Alpha;
                    }

                    break;
            }
        }

        // An odd count leaves half a codeword pending. It is completed with a latch, and the
        // submode that latch leads to is returned so the next run starts from there.
        if (pairs.IsOdd)
        {
            var (pad, endedIn) = submode switch
            {
                Submode.Alpha or Submode.Lower => (LatchMixed, Submode.Mixed),
                Submode.Mixed => (MixedLatchAlpha, Submode.Alpha),
                _ => (PunctuationLatchAlpha, Submode.Alpha),
            };
            submode = endedIn;
            pairs.Add(pad);
        }

        return submode;
    }

    private static bool IsPunctuationOnly(char c)
    {
        return Punctuation.Contains(c, StringComparison.Ordinal) &&
               !Mixed.Contains(c, StringComparison.Ordinal);
    }

    // Byte compaction takes six bytes to five codewords, and what cannot
    // fill a group goes out one byte at a time.
    internal static void EncodeBytes(ReadOnlySpan<byte> bytes, List<int> codewords)
    {
        // Codeword 924 announces a length that is an exact multiple of six; otherwise 901 is used
        // and the trailing bytes follow one to a codeword.
        codewords.Add(bytes.Length % 6 == 0 ? LatchByteSix : LatchByte);

        Span<int> group = stackalloc int[5];
        int i = 0;
        for (; i + 6 <= bytes.Length; i += 6)
        {
            long value = 0;
            for (var j = 0; j < 6; j++)
            {
                // Six bytes make a 48-bit number, which is below 900 to the power of five, so five
                // base 900 digits hold it.
                value = (value << 8) | bytes[i + j];
            }

            for (var j = 4; j >= 0; j--) // five codewords, most significant first
            {
                group[j] = (int)(value % 900);
                value /= 900;
            }

            foreach (var codeword in group)
            {
                codewords.Add(codeword);
            }
        }

        // The leftover bytes, between 0 and 5 of them, are each written as a single codeword of
        // value 0 to 255.
        for (; i < bytes.Length; i++)
        {
            codewords.Add(bytes[i]);
        }
    }

    // Numeric compaction turns groups of up to 44 digits into base 900
    // numbers; a leading 1 keeps every leading zero significant.
    private static void EncodeNumeric(ReadOnlySpan<byte> digits, List<int> codewords)
    {
        // 44 digits plus the leading 1 give 45 decimal digits, which is less than 900 to the power
        // of 16, so 16 base 900 digits are enough.
        Span<byte> group = stackalloc byte[45];
        Span<int> groups = stackalloc int[16];

        for (var offset = 0; offset < digits.Length; offset += 44)
        {
            var count = Math.Min(44, digits.Length - offset);
            Span<byte> number = group[..(count + 1)];
            number[0] = 1;
            for (var i = 0; i < count; i++)
            {
                number[i + 1] = (byte)(digits[offset + i] - '0');
            }

            // Convert to base 900 by repeated long division of the decimal digits.
            var produced = 0;
            var start = 0;
            do
            {
                var remainder = 0;
                for (var i = start; i < number.Length; i++)
                {
                    // The remainders are built from the most significant digit down. For example,
                    // 1123 (the digits 123 with the leading 1) becomes a quotient of 1 and a
                    // remainder of 223, so the output is 1 then 223.
                    var value = remainder * 10 + number[i];
                    number[i] = (byte)(value / 900);
                    remainder = value % 900;
                }

                groups[produced++] = remainder;
                // Leading zero digits of the quotient are skipped; the loop ends when the whole
                // quotient is zero.
                while (start < number.Length && number[start] == 0)
                {
                    start++;
                }
            }
            while (start < number.Length);

            // The remainders come out least significant first, so they are added in reverse order.
            for (var i = produced - 1; i >= 0; i--)
            {
                codewords.Add(groups[i]);
            }
        }
    }

    // Half a text codeword is held until its partner arrives; the pair is
    // the first value times 30 plus the second.
    private struct TextPairs(List<int> codewords)
    {
        /// <summary>
        /// A value of -1 means no half codeword is waiting. The struct is a mutable local, so each
        /// Add changes the same instance that EncodeText holds.
        /// </summary>
        private int _pending = -1;

        public readonly bool IsOdd => _pending >= 0;

        public void Add(int value)
        {
            if (_pending < 0)
            {
                _pending = value;
                return;
            }

            codewords.Add((_pending * 30) + value);
            _pending = -1;
        }
    }
}
