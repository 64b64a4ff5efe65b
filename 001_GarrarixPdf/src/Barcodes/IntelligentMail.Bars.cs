namespace Garrarix.Pdf.Barcodes;

static partial class IntelligentMail
{
    /// <summary>
    /// The 65 bars of a tracking code and routing code: both read as one binary value, its frame check
    /// sequence, ten codewords, their 13-bit characters, and each bar from two character bits.
    /// </summary>
    private static FourStateBar[] BarsOf(string tracking, string routing)
    {
        // The routing code's ranges are stacked so each length has values of its own.
        UInt128 value = routing.Length switch
        {
            0 => 0,
            5 => UInt128.Parse(routing) + 1,
            9 => UInt128.Parse(routing) + 100_000 + 1,
            _ => UInt128.Parse(routing) + 1_000_000_000 + 100_000 + 1,
        };
        // The second digit of the barcode identifier is 0 to 4, so it counts five.
        value = value * 10 + (uint)(tracking[0] - '0');
        value = value * 5 + (uint)(tracking[1] - '0');
        for (int i = 2; i < 20; i++) value = value * 10 + (uint)(tracking[i] - '0');

        int fcs = FrameCheckSequence(value);

        // Codeword J takes 636 values, I to B 1365 each, and A the rest.
        var codewords = new int[10];
        codewords[9] = (int)(value % 636);
        value /= 636;
        for (int i = 8; i >= 1; i--)
        {
            codewords[i] = (int)(value % 1365);
            value /= 1365;
        }
        codewords[0] = (int)value;
        // J is doubled for the orientation, and A carries the FCS's top bit.
        codewords[9] *= 2;
        if ((fcs & 0x400) != 0) codewords[0] += 659;

        var characters = new int[10];
        for (int i = 0; i < 10; i++)
        {
            int character = codewords[i] < 1287 ? FiveOf13[codewords[i]] : TwoOf13[codewords[i] - 1287];
            // Each of the FCS's ten low bits inverts one character, bit 0 character A.
            characters[i] = (fcs >> i & 1) != 0 ? ~character & 0x1FFF : character;
        }

        var bars = new FourStateBar[65];
        for (int n = 0; n < 65; n++)
        {
            bool descender = Bit(characters, Bars[n].First), ascender = Bit(characters, Bars[n].Second);
            bars[n] = (descender, ascender) switch
            {
                (true, true) => FourStateBar.Full,
                (true, false) => FourStateBar.Descender,
                (false, true) => FourStateBar.Ascender,
                _ => FourStateBar.Tracker,
            };
        }
        return bars;
    }

    private static bool Bit(int[] characters, int reference) => (characters[reference >> 4] >> (reference & 15) & 1) != 0;
}
