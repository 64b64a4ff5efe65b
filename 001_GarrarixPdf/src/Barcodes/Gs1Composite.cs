using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A GS1 Composite symbol: a linear GS1 symbol with a 2D component above it, which is one of
/// CC-A (Micro PDF417), CC-B (Micro PDF417 in byte mode) and CC-C (PDF417, with GS1-128 only).
/// </summary>
internal static class Gs1Composite
{
    /// <summary>The height of the CC-A and CC-B rows, in measures.</summary>
    public const int MicroRowHeight = 2;

    /// <summary>The height of the CC-C rows, in measures.</summary>
    public const int Pdf417RowHeight = 3;

    private const int MaxCcABits = 197;

    /// <summary>
    /// FNC1 is carried in encoded strings as the GS control character.
    /// </summary>
    private const char Fnc1 = '\u001D';

    /// <summary>Encodes a GS1 Composite symbol.</summary>
    public static StackedBarcode Encode(
        Gs1CompositeLinear linear, string linearData, string composite,
        Gs1CompositeComponent component = Gs1CompositeComponent.Auto, int segmentsPerRow = 4)
    {
        return Encode(linear, linearData, composite, component, segmentsPerRow, out _);
    }

    /// <param name="linear">The symbology of the linear part.</param>
    /// <param name="linearData">The data of the linear part.</param>
    /// <param name="composite">The element string of the 2D part.</param>
    /// <param name="component">The 2D part. CC-C goes with GS1-128 alone.</param>
    /// <param name="segmentsPerRow">How many segments each GS1 DataBar Expanded Stacked row holds.</param>
    /// <param name="chosen">The kind of 2D part that was encoded.</param>
    public static StackedBarcode Encode(
        Gs1CompositeLinear linear, string linearData, string composite, Gs1CompositeComponent component,
        int segmentsPerRow, out Gs1CompositeComponent chosen)
    {
        ArgumentNullException.ThrowIfNull(linearData);
        ArgumentNullException.ThrowIfNull(composite);

        Gs1ElementString data = Gs1ElementString.ParseUnchecked(composite);
        // An empty element string has nothing for the 2D part to carry.
        if (data.Count == 0)
        {
            throw new Gs1Exception(null, "The 2D component of a GS1 Composite symbol needs at least one element.");
        }

        if (component == Gs1CompositeComponent.CcC && linear != Gs1CompositeLinear.Gs1128)
        {
            throw new ArgumentException("CC-C goes with GS1-128 only; use CC-A or CC-B with the other linear components.", nameof(component));
        }

        // The linear is first built as for CC-A, because its columns are what decide the kind.
        LinearPart part = Linear(linear, linearData, segmentsPerRow, Kind.A);

        // The element strings of the two parts, the linear's first, taken together.
        Gs1ElementString.Of(part.Elements.Concat(data.ToList()));

        (string bits, Kind kind) = BitStream(
            data, component, linear == Gs1CompositeLinear.Gs1128, part.Columns, part.CcCColumns);

        // The GS1-128 linear is built again for CC-C.
        if (kind == Kind.C)
        {
            // The GS1-128 closing value depends on the kind, so a CC-C needs the linear rebuilt.
            part = Linear(linear, linearData, segmentsPerRow, kind);
        }

        (ModuleMatrix twoD, int rowHeight, bool hasLeft) = TwoDimensional(bits, kind, part.Columns, part.CcCColumns);
        chosen = kind switch { Kind.A => Gs1CompositeComponent.CcA, Kind.B => Gs1CompositeComponent.CcB, _ => Gs1CompositeComponent.CcC };
        return Assemble(part, twoD, rowHeight, hasLeft, kind, data);
    }

    /// <summary>
    /// The bit stream of a 2D part, padded to the capacity of the first kind of 2D part it fits in,
    /// and that kind.
    /// </summary>
    internal static (string Bits, Kind Kind) BitStream(
        Gs1ElementString data, Gs1CompositeComponent component, bool gs1128, int columns, int ccCColumns)
    {
        // Auto tries the kinds in this order and stops at the first that fits, and it tries CC-C
        // only over GS1-128.
        Kind[] kinds = component switch
        {
            Gs1CompositeComponent.CcA => new[] { Kind.A },
            Gs1CompositeComponent.CcB => new[] { Kind.B },
            Gs1CompositeComponent.CcC => new[] { Kind.C },
            _ => gs1128 ? new[] { Kind.A, Kind.B, Kind.C } : new[] { Kind.A, Kind.B },
        };
        var generalBits = new StringBuilder();
        (string generalInput, Gs1DataBarExpanded.Mode generalMode, bool generalDigitsOnly) = Method(data, generalBits);

        // The callback maps a bit count to the capacity of the first kind that holds it, and to
        // the count itself where none does. In that case the loop below finds no kind and throws.
        Gs1DataBarExpanded.Mode generalUsed = Gs1DataBarExpanded.General(
            generalBits, generalInput,
            length =>
            {
                foreach (Kind kind in kinds)
                {
                    int capacity = Capacity(kind, length, columns, ccCColumns);
                    if (capacity >= length)
                    {
                        return capacity;
                    }
                }
                return length;
            },
            generalMode);

        foreach (Kind kind in kinds)
        {
            int capacity = Capacity(kind, generalBits.Length, columns, ccCColumns);
            if (capacity < generalBits.Length)
            {
                continue;
            }

            // The padding latches out of numeric mode first, then repeats "00100". It is cut to
            // exactly the bits left, so a stream that fills its capacity gets no padding. For
            // example, 50 numeric bits in a 59-bit capacity get "0000" plus "00100".
            var numbers = new StringBuilder(generalDigitsOnly ? "111110000"
                : generalUsed == Gs1DataBarExpanded.Mode.Numeric ? "0000" : string.Empty);
            while (numbers.Length < capacity - generalBits.Length)
            {
                numbers.Append("00100");
            }
            generalBits.Append(numbers.ToString(0, capacity - generalBits.Length));
            return (generalBits.ToString(), kind);
        }

        string tried = string.Join(" or ", kinds.Select(k => "CC-" + k));
        throw new Gs1Exception(null, $"The element string {data.HumanReadable} needs {generalBits.Length} bits; it does not fit in {tried} of this linear component.");
    }

    /// <returns>
    /// How the encodation method came out: the string left to compress, the mode it starts in, and
    /// whether the padding opens with the alphanumeric latch.
    /// </returns>
    private static (string Input, Gs1DataBarExpanded.Mode Mode, bool DigitsOnly) Method(
        Gs1ElementString data, StringBuilder bits)
    {
        List<Gs1Element> elements = data.ToList();

        // Only an AI 90 value of up to three digits and then an upper-case letter takes this
        // method; any other takes method ten or the general method.
        if (elements[0].Ai == "90")
        {
            int digits = Ai90Digits(elements[0].Value);
            if (digits >= 0)
            {
                return Ai90(elements, digits, bits);
            }
        }

        return (MethodTen(data, elements, bits), Gs1DataBarExpanded.Mode.Numeric, false);
    }

    /// <summary>Encodation method 10 for a leading date followed by AI 10, and the general method otherwise.</summary>
    private static string MethodTen(Gs1ElementString data, List<Gs1Element> elements, StringBuilder bits)
    {
        Gs1Element first = elements[0];

        if (first.Ai is "11" or "17" && first.Value.Length == 6)
        {
            int indicator = int.Parse(first.Value.AsSpan(2, 2), CultureInfo.InvariantCulture);
            // Only a month from 1 to 12 takes this method; other dates fall through to the general
            // method.
            if (indicator >= 1 && indicator <= 12)
            {
                bits.Append("10");
                int ai = int.Parse(first.Value.AsSpan(0, 2), CultureInfo.InvariantCulture);
                int digit = int.Parse(first.Value.AsSpan(2, 2), CultureInfo.InvariantCulture);
                int lastTwo = int.Parse(first.Value.AsSpan(4, 2), CultureInfo.InvariantCulture);
                // Year, month and day packed into 16 bits. For example, 250615 gives
                // ((25*12)+6-1)*32+15 = 9775. The largest, 99 with month 12 and day 31, gives
                // 38399, which still fits.
                Append(bits, ((ai * 12) + digit - 1) * 32 + lastTwo, 16);
                bits.Append(first.Ai == "17" ? '1' : '0');
                return Batch(elements, 1);
            }
        }

        if (first.Ai == "10")
        {
            bits.Append("1011");
            return Batch(elements, 0);
        }

        bits.Append('0');
        return data.ToEncoded(Fnc1);
    }

    /// <summary>The number of digits ahead of the letter of an AI 90 value, or -1 where it does not take that form.</summary>
    private static int Ai90Digits(string value)
    {
        // At most three digits, none of them a leading zero, ahead of an upper-case letter.
        for (int i = 0; i <= 3 && i < value.Length; i++)
        {
            if (char.IsAsciiLetterUpper(value[i]))
            {
                return i;
            }
            // A leading zero, or anything but a digit before the letter, rules the method out. A
            // digit in the fourth place also ends the loop with -1, so at most three digits come
            // ahead of the letter.
            if (!char.IsAsciiDigit(value[i]) || (i == 0 && value[0] == '0'))
            {
                return -1;
            }
        }
        return -1;
    }

    /// <summary>
    /// The encodation method for an element string leading with AI 90: the method and indicator bits,
    /// the number and letter of the AI 90 value, its remaining data, and the element strings after it.
    /// </summary>
    private static (string Input, Gs1DataBarExpanded.Mode Mode, bool DigitsOnly) Ai90(
        List<Gs1Element> elements, int digits, StringBuilder bits)
    {
        Gs1Element prefix = elements[0];
        string value = prefix.Value;
        string title = value[(digits + 1)..];

        int letters = 0, numbers = 0;
        foreach (char c in title)
        {
            letters += char.IsAsciiLetterUpper(c) ? 1 : 0;
            numbers += char.IsAsciiDigit(c) ? 1 : 0;
        }

        // The title counts as alphabetic only when it holds nothing but upper-case letters and
        // digits, with more letters than digits. An empty title is not alphabetic and starts
        // numeric.
        bool titleIsAlpha = letters > numbers && letters + numbers == title.Length;
        Gs1DataBarExpanded.Mode titleStart = letters == 0 && numbers == title.Length
            ? Gs1DataBarExpanded.Mode.Numeric : Gs1DataBarExpanded.Mode.Alphanumeric;

        // The indicators for the AI 90 part, and the indicator for the element string that follows.
        bits.Append("11").Append(titleIsAlpha ? "11" : titleStart == Gs1DataBarExpanded.Mode.Numeric ? "10" : "0");

        bool following = elements.Count > 1 && elements[1].Ai is "21" or "8004";
        // A "0" means no AI 21 or 8004 follows, "10" means AI 21 and "11" means AI 8004.
        bits.Append(!following ? "0" : elements[1].Ai == "21" ? "10" : "11");

        int company = digits == 0 ? 0 : int.Parse(value.AsSpan(0, digits), CultureInfo.InvariantCulture);
        char country = value[digits];
        int countryIndex = "BDHIJKLNPQRSTVXZ".IndexOf(country, StringComparison.Ordinal);
        // The compact form needs a company under 31, because 31 in five bits is the "11111" escape
        // that opens the long form. The long form takes up to 999 in ten bits and the letter as
        // its offset from 'A'.
        if (company < 31 && countryIndex >= 0)
        {
            Append(bits, company, 5);
            Append(bits, countryIndex, 4);
        }
        else
        {
            bits.Append("11111");
            Append(bits, company, 10);
            Append(bits, country - 'A', 5);
        }

        bool more = elements.Count > 1;
        var rest = new StringBuilder();
        if (titleIsAlpha)
        {
            foreach (char c in title)
            {
                if (char.IsAsciiDigit(c))
                {
                    Append(bits, c - '0' + 52, 6);
                }
                else
                {
                    Append(bits, c - 'A', 5);
                }
            }
            if (more)
            {
                // The alphabetic title is written straight to the bits, so its end is marked here
                // instead of with a FNC1 in the string left to compress.
                bits.Append("11111");
            }
        }
        else
        {
            rest.Append(title);
            if (more)
            {
                rest.Append(Fnc1);
            }
        }

        int next = 1;
        if (following)
        {
            rest.Append(elements[1].Value);
            next = 2;
            if (next < elements.Count)
            {
                rest.Append(Fnc1);
            }
        }

        rest.Append(Gs1ElementString.Encode(elements.GetRange(next, elements.Count - next), Fnc1));
        // After an alphabetic title, compression starts numeric.
        return (rest.ToString(), titleIsAlpha ? Gs1DataBarExpanded.Mode.Numeric : titleStart, titleIsAlpha && !more);
    }

    /// <summary>The data from an element on: the value of a leading AI 10 or a FNC1, then the element strings.</summary>
    private static string Batch(List<Gs1Element> elements, int from)
    {
        var bits = new StringBuilder();
        // A leading AI 10 gives its value without an AI, with a FNC1 only if more elements follow.
        if (from < elements.Count && elements[from].Ai == "10")
        {
            bits.Append(elements[from].Value);
            from++;
            if (from < elements.Count)
            {
                bits.Append(Fnc1);
            }
        }
        else
        {
            // A string that does not open with AI 10 opens with a FNC1.
            bits.Append(Fnc1);
        }
        bits.Append(Gs1ElementString.Encode(elements.GetRange(from, elements.Count - from), Fnc1));
        return bits.ToString();
    }

    private static void Append(StringBuilder bits, int value, int length)
    {
        for (int b = length - 1; b >= 0; b--)
        {
            bits.Append(((value >> b) & 1) != 0 ? '1' : '0');
        }
    }

    /// <summary>
    /// The capacity in data bits of the smallest 2D part of a kind that holds a bit stream of a length,
    /// or -1 where none does.
    /// </summary>
    private static int Capacity(Kind kind, int length, int columns, int ccCColumns)
    {
        switch (kind)
        {
            case Kind.A:
                foreach (MicroPdf417Variant variant in CcAVariants)
                {
                    if (variant.Columns == columns && Bits(variant.DataCapacity) >= length)
                    {
                        return Bits(variant.DataCapacity);
                    }
                }
                return -1;
            case Kind.B:
                foreach (MicroPdf417Variant variant in MicroPdf417Variant.All)
                {
                    // One codeword goes to the leading 920 that TwoDimensional puts first, and
                    // BytesIn takes off the byte latch.
                    if (variant.Columns == columns && 8 * BytesIn(variant.DataCapacity - 1) >= length)
                    {
                        return 8 * BytesIn(variant.DataCapacity - 1);
                    }
                }
                return -1;
            default:
                // Only GS1-128 supplies a CC-C column count, so every other linear gets -1 here.
                return ccCColumns == 0 ? -1 : CcCLayout(length, ccCColumns) is { } layout ? 8 * layout.Bytes : -1;
        }
    }

    /// <summary>The data bits of a CC-A of a given codeword count.</summary>
    private static int Bits(int codewords) => (69 * (codewords / 7)) + PartialGroupBits[codewords % 7];

    /// <summary>The whole bytes a number of codewords holds in byte mode, after the latch.</summary>
    private static int BytesIn(int codewords)
    {
        if (codewords < 1)
        {
            return 0;
        }
        // After the latch, five codewords hold six bytes and each left-over codeword holds one.
        // For example, 13 codewords hold 6*2 + 2 = 14 bytes.
        int body = codewords - 1;
        return (6 * (body / 5)) + (body % 5);
    }

    /// <summary>The codewords bytes need in byte mode, counting the latch.</summary>
    private static int ByteCodewords(int bytes) => 1 + (5 * (bytes / 6)) + (bytes % 6);

    /// <summary>
    /// A CC-C layout holding a bit stream of a length in a column count: the rows, the recommended
    /// error correction level and the byte capacity, or null beyond 90 rows or 928 codewords.
    /// </summary>
    private static (int Rows, int Correction, int Bytes)? CcCLayout(int length, int columns)
    {
        int bytes = (length + 7) / 8;
        // The two extra codewords are the symbol length descriptor and the 920, and they are taken
        // off again from the capacity below.
        int dataCodewords = 2 + ByteCodewords(bytes);
        int correction = Pdf417.RecommendedErrorCorrectionLevel(dataCodewords);
        // A level-n correction adds 2^(n+1) codewords, so level 3 adds 16.
        int correctionCodewords = 2 << correction;
        // The row count is a ceiling division with at least three rows. For example, 40 data and
        // 16 correction codewords in 4 columns make 14 rows.
        int rows = Math.Max(3, (dataCodewords + correctionCodewords + columns - 1) / columns);
        // PDF417 allows at most 90 rows and 928 codewords.
        if (rows > 90 || rows * columns > 928)
        {
            return null;
        }

        int capacity = (rows * columns) - correctionCodewords - 2;
        return (rows, correction, BytesIn(capacity));
    }

    /// <summary>The CC-C column count for a linear of a given width.</summary>
    private static int CcCColumns(int linearWidth) => Math.Clamp((linearWidth - 52) / 17, 1, 30);

    private static (ModuleMatrix Matrix, int RowHeight, bool HasLeft) TwoDimensional(
        string bits, Kind kind, int columns, int ccCColumns)
    {
        switch (kind)
        {
            case Kind.A:
            {
                // BitStream padded the stream to exactly a CC-A capacity of this column count, so
                // an equal length finds the variant.
                MicroPdf417Variant variant = CcAVariants.First(v => v.Columns == columns && Bits(v.DataCapacity) == bits.Length);
                int[] codewords = new int[variant.Rows * variant.Columns];
                // The returned count is where error correction starts.
                int data = Base928(bits, codewords);
                Pdf417.AddErrorCorrection(codewords, data, variant.ErrorCorrection);
                return (MicroPdf417.Render(codewords, variant), MicroRowHeight, variant.Left > 0);
            }
            case Kind.B:
            {
                byte[] bytes = Bytes(bits);
                var data = new List<int> { 920 };
                Pdf417Encoder.EncodeBytes(bytes, data);
                // The first variant of this column count with room for the byte codewords is
                // taken.
                MicroPdf417Variant variant = MicroPdf417Variant.All.First(v => v.Columns == columns && v.DataCapacity >= data.Count);
                int[] codewords = new int[variant.Rows * variant.Columns];
                data.CopyTo(codewords);
                // Unused data codewords are filled with 900, the PDF417 pad codeword, before
                // correction is added.
                for (int i = data.Count; i < variant.DataCapacity; i++)
                {
                    codewords[i] = 900;
                }
                Pdf417.AddErrorCorrection(codewords, variant.DataCapacity, variant.ErrorCorrection);
                return (MicroPdf417.Render(codewords, variant), MicroRowHeight, true);
            }
            default:
            {
                (int rows, int correction, int _) = CcCLayout(bits.Length, ccCColumns)
                    ?? throw new InvalidOperationException("The CC-C layout was checked before.");

                var data = new List<int> { 920 };
                Pdf417Encoder.EncodeBytes(Bytes(bits), data);
                var symbol = Pdf417.FromDataCodewords(data, correction, ccCColumns, rows, Pdf417RowHeight);
                return (symbol.Modules, Pdf417RowHeight, true);
            }
        }
    }

    private static byte[] Bytes(string bits)
    {
        // CC-B and CC-C streams are padded to whole bytes, so no bits are dropped here.
        var bytes = new byte[bits.Length / 8];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(bits.Substring(i * 8, 8), 2);
        }
        return bytes;
    }

    /// <summary>
    /// Converts a bit stream to base 928: each group of 69 bits to seven codewords, and a shorter last
    /// group to the fewest codewords that hold its bits.
    /// </summary>
    private static int Base928(string bits, int[] codewords)
    {
        int count = 0;
        for (int i = 0; i < bits.Length; i += 69)
        {
            int length = Math.Min(69, bits.Length - i);
            // The padded stream is always 69k plus one PartialGroupBits entry long, so a shorter
            // last group matches an entry exactly and the search never misses. For example, a
            // 29-bit tail takes 3 codewords.
            int groupCodewords = length == 69
                ? 7
                : Array.FindIndex(PartialGroupBits, b => b >= length);

            // Seven base-928 codewords cover 69 bits only barely (928^7 is just above 2^69), so a
            // full group does not fit in 64 bits and needs UInt128.
            UInt128 value = 0;
            for (int b = 0; b < length; b++)
            {
                value = (value << 1) | (uint)(bits[i + b] == '1' ? 1 : 0);
            }
            // Codewords are filled from the right, so the most significant base-928 digit comes
            // first.
            for (int c = groupCodewords - 1; c >= 0; c--)
            {
                codewords[count + c] = (int)(value % 928);
                value /= 928;
            }
            count += groupCodewords;
        }

        return count;
    }

    private sealed record LinearPart(
        string Name,
        string Text,
        IReadOnlyList<bool[]> Rows,
        IReadOnlyList<int> Heights,
        IReadOnlyList<bool[]> Separators,
        int Columns,
        int LinearOffset,
        int CcCColumns)
    {
        public IReadOnlyList<Gs1Element> Elements { get; init; } = [];
    }

    /// <summary>The linear part of a symbol, with its row heights, its separators and the columns of its 2D part.</summary>
    private static LinearPart Linear(Gs1CompositeLinear linear, string data, int segmentsPerRow, Kind kind)
    {
        switch (linear)
        {
            case Gs1CompositeLinear.Ean13:
            case Gs1CompositeLinear.Ean8:
            case Gs1CompositeLinear.UpcA:
            case Gs1CompositeLinear.UpcE:
            {
                LinearBarcode squares = linear switch
                {
                    Gs1CompositeLinear.Ean13 => Ean13.Of(data),
                    Gs1CompositeLinear.UpcA => UpcA.Of(data),
                    Gs1CompositeLinear.Ean8 => Ean8.Of(data),
                    _ => UpcE.Of(data),
                };

                int columns = linear switch
                {
                    Gs1CompositeLinear.Ean8 => 3,
                    Gs1CompositeLinear.UpcE => 2,
                    _ => 4,
                };

                ReadOnlySpan<bool> modules = squares.Modules;
                bool[] row = modules.ToArray();

                return new LinearPart(squares.Symbology, squares.Text, [row],
                    [linear == Gs1CompositeLinear.Ean8 ? 55 : 69],
                    Array.Empty<bool[]>(), columns, 0, 0)
                {
                    Elements = [new Gs1Element("01", RetailGtin(linear, data))],
                };
            }
            case Gs1CompositeLinear.Gs1128:
            {
                Gs1ElementString parsed = Gs1ElementString.ParseUnchecked(data);
                List<int> codewords = Code128.Values(parsed.ToEncoded(Fnc1), true, out int body);

                // A closing value chosen by the length of the body, counted one further for CC-C.
                int bodyExt = (body + (kind == Kind.C ? 2 : 1)) % 3;
                codewords.Add(new[] { 101, 100, 99 }[bodyExt]);

                LinearBarcode gs1 = Code128.Build(codewords, parsed.Interpretation, "GS1-128");
                ReadOnlySpan<bool> modules = gs1.Modules;
                bool[] row = modules.ToArray();

                // The separator is the linear row inverted.
                var inverted = new bool[row.Length];
                for (int i = 0; i < row.Length; i++)
                {
                    inverted[i] = !row[i];
                }

                return new LinearPart("GS1-128", gs1.Text, [row], [50], [inverted], 4, 0, CcCColumns(row.Length))
                {
                    Elements = parsed.ToArray(),
                };
            }
            case Gs1CompositeLinear.DataBar:
            case Gs1CompositeLinear.DataBarTruncated:
            {
                string gtin = Gs1DataBar.Gtin14(data);
                ReadOnlySpan<bool> modules = Gs1DataBar.Encode(gtin, string.Empty, true).Modules;
                bool[] row = modules.ToArray();
                return new LinearPart(linear == Gs1CompositeLinear.DataBar ? "GS1 DataBar Omnidirectional" : "GS1 DataBar Truncated",
                    "(01)" + gtin, [row], [linear == Gs1CompositeLinear.DataBar ? 33 : 13],
                    [LinkSeparator(row, (17, 33, false), (row.Length - 33, row.Length - 17, true))], 4, 0, 0)
                {
                    Elements = [new Gs1Element("01", gtin)],
                };
            }
            case Gs1CompositeLinear.DataBarStacked:
            case Gs1CompositeLinear.DataBarStackedOmnidirectional:
            {
                string gtin = Gs1DataBar.Gtin14(data);
                StackedBarcode stacked = Gs1DataBar.EncodeStacked(gtin,
                    linear == Gs1CompositeLinear.DataBarStackedOmnidirectional, true);

                return new LinearPart(stacked.Symbology, stacked.Text, stacked.Rows, stacked.Heights,
                    [Gs1DataBar.Complement(stacked.Rows[0], 17, 33)], 2, 0, 0)
                {
                    Elements = [new Gs1Element("01", gtin)],
                };
            }
            case Gs1CompositeLinear.DataBarLimited:
            {
                string gtin = Gs1DataBar.Gtin14(data);
                ReadOnlySpan<bool> modules = Gs1DataBar.EncodeLimited(gtin, true).Modules;
                bool[] row = modules.ToArray();
                // The separator leaves out the last five modules, and resizing pads them white.
                bool[] separator = LinkSeparator(row[..^5]);
                Array.Resize(ref separator, row.Length);
                return new LinearPart("GS1 DataBar Limited", "(01)" + gtin, [row],
                    [10],
                    [separator], 3, 0, 0)
                {
                    Elements = [new Gs1Element("01", gtin)],
                };
            }
            default:
            {
                Gs1ElementString parsed = Gs1ElementString.ParseUnchecked(data);
                bool stacked = linear == Gs1CompositeLinear.DataBarExpandedStacked;
                // This check applies only to the stacked form; the plain form passes 0.
                if (stacked && (segmentsPerRow is < 2 or > 20 || segmentsPerRow % 2 != 0))
                {
                    throw new ArgumentOutOfRangeException(nameof(segmentsPerRow), segmentsPerRow, "A row of GS1 DataBar Expanded Stacked holds an even number of 2 to 20 segments.");
                }

                (bool[][] layoutRows, var lefts, bool[] finder, int rowModules)
                    = Gs1DataBarExpanded.Layout(parsed, stacked ? segmentsPerRow : 0, true);

                // Between two rows: the separator of the row above, a row of alternating modules, and the
                // separator of the row below.
                var separated = new List<bool[]>();
                var separatedHeights = new List<int>();
                for (int r = 0; r < layoutRows.Length; r++)
                {
                    if (r > 0)
                    {
                        separated.Add(Gs1DataBarExpanded.Separator(layoutRows[r - 1], lefts[r - 1], finder[r - 1], rowModules));
                        var rowSeparator = new bool[rowModules];
                        // The alternating row starts at column 5 and stops four modules before the
                        // end.
                        for (int col = 5; col < rowModules - 4; col += 2)
                        {
                            rowSeparator[col] = true;
                        }
                        separated.Add(rowSeparator);
                        separated.Add(Gs1DataBarExpanded.Separator(layoutRows[r], lefts[r], finder[r], rowModules));
                        // Each separator row is one measure high and each data row is 34.
                        separatedHeights.AddRange([1, 1, 1]);
                    }

                    var row = new bool[rowModules];
                    layoutRows[r].CopyTo(row, 0);
                    separated.Add(row);
                    separatedHeights.Add(34);
                }

                return new LinearPart(stacked ? "GS1 DataBar Expanded Stacked" : "GS1 DataBar Expanded",
                    parsed.HumanReadable, separated, separatedHeights,
                    [Gs1DataBarExpanded.Separator(layoutRows[0], lefts[0], finder[0], rowModules)], 4, 0, 0)
                {
                    Elements = parsed.ToArray(),
                };
            }
        }
    }

    /// <summary>The GTIN-14 an EAN/UPC encodes.</summary>
    private static string RetailGtin(Gs1CompositeLinear linear, string digits)
    {
        // The check digit of the input is dropped and computed again over 13 digits. A six-digit
        // UPC-E is taken as number system 0.
        string gtin = linear switch
        {
            Gs1CompositeLinear.Ean13 => "0" + digits[..12],
            Gs1CompositeLinear.UpcA => "00" + digits[..11],
            Gs1CompositeLinear.Ean8 => "000000" + digits[..7],
            _ => "00" + UpcE.Expand(digits.Length == 6 ? '0' : digits[0], digits.Length == 6 ? digits : digits[1..7])[..11],
        };
        // The leading zero is skipped; it adds nothing to the check digit.
        return gtin + Gs1Checks.CheckDigit(gtin.AsSpan(1));
    }

    /// <summary>
    /// A separator: the inverse of the row inside four modules at either end, and over each finder
    /// pattern white where the row is black and, where it is white, alternating from the finder's outer
    /// end, starting with a black module after every black one.
    /// </summary>
    private static bool[] LinkSeparator(bool[] row, params (int Start, int End, bool Backwards)[] finders)
    {
        var separator = new bool[row.Length];
        for (int c = 4; c < row.Length - 4; c++)
        {
            separator[c] = !row[c];
        }

        foreach ((int start, int end, bool backwards) in finders)
        {
            // Each finder restarts the alternation with black.
            bool next = true;
            for (int c = 0; c < end - start; c++)
            {
                int column = backwards ? end - 1 - c : start + c;
                if (row[column])
                {
                    separator[column] = false;
                    next = true;
                }
                else
                {
                    separator[column] = next;
                    next = !next;
                }
            }
        }

        return separator;
    }

    private static StackedBarcode Assemble(
        LinearPart linear, ModuleMatrix twoD, int rowHeight, bool hasLeft, Kind kind, Gs1ElementString composite)
    {
        int linearWidth = linear.Rows.Max(r => r.Length);
        (int twoDOffset, int linearOffset) = Offsets(linear, linearWidth, twoD.Width, hasLeft, kind);
        // The width covers whichever part reaches further right.
        int width = Math.Max(twoDOffset + twoD.Width, linearOffset + linearWidth);

        var rows = new List<bool[]>();
        var heights = new List<int>();
        for (int r = 0; r < twoD.Height; r++)
        {
            var row = new bool[width];
            for (int c = 0; c < twoD.Width; c++)
            {
                row[twoDOffset + c] = twoD[c, r];
            }
            rows.Add(row);
            heights.Add(rowHeight);
        }

        // Only EAN/UPC bring no separator. Their offsets of at least 3 keep the outward module of
        // the middle row inside the row.
        if (linear.Separators.Count == 0)
        {
            // Where the linear brings no separator, three rows with black modules at its two ends.
            int leftEnd = linearOffset;
            int rightStart = linearOffset + linearWidth - 1;
            foreach (int offset in new[] { 0, 1, 0 })
            {
                var separator = new bool[width];
                separator[leftEnd - offset] = true;
                separator[rightStart + offset] = true;
                rows.Add(separator);
                heights.Add(1);
            }
        }

        // Separators go between the 2D rows and the linear rows.
        foreach (bool[] separator in linear.Separators)
        {
            rows.Add(Shift(separator, linearOffset, width));
            heights.Add(1);
        }

        for (int r = 0; r < linear.Rows.Count; r++)
        {
            rows.Add(Shift(linear.Rows[r], linearOffset, width));
            heights.Add(linear.Heights[r]);
        }

        return new StackedBarcode(linear.Name + " Composite", rows, heights,
            linear.Text + " " + composite.HumanReadable);
    }

    private static bool[] Shift(bool[] row, int offset, int width)
    {
        var shifted = new bool[width];
        row.CopyTo(shifted, offset);
        return shifted;
    }

    /// <returns>The columns at which the 2D part and the linear start.</returns>
    private static (int TwoDOffset, int LinearOffset) Offsets(
        LinearPart linear, int linearWidth, int twoDWidth, bool hasLeft, Kind kind)
    {
        // Offsets are keyed by the name the linear part carries. A name not listed falls through
        // to the GS1-128 layout.
        switch (linear.Name)
        {
            case "EAN-13":
            case "UPC-A":
            case "UPC-E":
                return (0, 3);
            case "EAN-8":
                return hasLeft ? (0, 14) : (0, 4);
            case "GS1 DataBar Omnidirectional":
            case "GS1 DataBar Truncated":
                return (0, 4);
            case "GS1 DataBar Limited":
                return hasLeft ? (0, 9) : (1, 0);
            case "GS1 DataBar Stacked":
            case "GS1 DataBar Stacked Omnidirectional":
                return (1, 0);
            case "GS1 DataBar Expanded":
            case "GS1 DataBar Expanded Stacked":
                return (2, 0);
        }

        if (kind == Kind.C)
        {
            return (0, 7);
        }

        // For example, a 233-module linear gives (21-9)/2 = 6. With a 120-module 2D part, pad =
        // 233-66-1-120-2 = 44 modules before the 2D part.
        int clearSpace = ((linearWidth - 2) / 11 - 9) / 2;
        int pad = linearWidth - (clearSpace * 11) - 1 - twoDWidth - (clearSpace > 0 ? 2 : 0);
        // A negative pad means the 2D part is wider, so the linear moves right instead.
        if (pad < 0)
        {
            return (0, -pad);
        }

        return (pad, 0);
    }

    /// <summary>The Micro PDF417 variants a CC-A uses.</summary>
    private static readonly MicroPdf417Variant[] CcAVariants =
    [
        new(2, 5, 4, 39, 0, 19), new(2, 6, 4, 1, 0, 33), new(2, 7, 5, 32, 0, 12), new(2, 8, 5, 8, 0, 40),
        new(2, 9, 6, 14, 0, 46), new(2, 10, 6, 43, 0, 23), new(2, 12, 7, 20, 0, 52),
        new(3, 4, 4, 0, 43, 23), new(3, 5, 5, 0, 33, 13), new(3, 6, 6, 0, 37, 17), new(3, 7, 7, 0, 47, 27), new(3, 8, 7, 0, 1, 33),
        new(4, 3, 4, 40, 20, 52), new(4, 4, 5, 43, 23, 3), new(4, 5, 6, 46, 26, 6), new(4, 6, 7, 34, 14, 46), new(4, 7, 8, 29, 9, 41),
    ];

    /// <summary>The bits a group of 0 to 6 codewords holds.</summary>
    private static readonly int[] PartialGroupBits = [0, 9, 19, 29, 39, 49, 59];

    internal enum Kind
    {
        /// <summary>CC-A.</summary>
        A,

        /// <summary>CC-B.</summary>
        B,

        /// <summary>CC-C.</summary>
        C,
    }
}
