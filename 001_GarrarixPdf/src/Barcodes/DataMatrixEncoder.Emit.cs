namespace Garrarix.Pdf.Barcodes;

internal static partial class DataMatrixEncoder
{
    /// <summary>
    /// Writes the codewords of the cheapest path that ends in state <paramref name="target"/>: the path is
    /// followed back through <paramref name="from"/> to the start, then its steps are written in order.
    /// </summary>
    private static void Emit(ReadOnlySpan<int> input, List<byte> codewords, int[] from, Step[] step, int[] length, int target)
    {
        var path = new List<int>();
        for (int state = target; state != Ascii; state = from[state])
            path.Add(state);
        path.Reverse();

        Span<int> values = stackalloc int[4];
        foreach (int state in path)
        {
            int source = from[state], position = source / Modes, mode = state % Modes;
            switch (step[state])
            {
                case Step.AsciiOne:
                case Step.AsciiPair:
                    AddAscii(input, position, codewords);
                    break;
                case Step.Latch:
                    codewords.Add(mode switch { C40 => LatchC40, Text => LatchText, X12 => LatchX12, _ => LatchEdifact });
                    break;
                case Step.Unlatch:
                    codewords.Add(Unlatch);
                    break;
                case Step.Triplets:
                case Step.PaddedEnd:
                {
                    var triplet = new List<int>();
                    for (int i = position; i < position + length[state]; i++)
                    {
                        if (mode == X12)
                        {
                            triplet.Add(X12Value(input[i]));
                            continue;
                        }
                        int count = C40Values(input[i], mode == Text, values);
                        for (int v = 0; v < count; v++) triplet.Add(values[v]);
                    }
                    // Two spare values at the end are padded with Shift 1.
                    while (triplet.Count % 3 != 0) triplet.Add(0);
                    for (int i = 0; i < triplet.Count; i += 3)
                    {
                        int packed = 1600 * triplet[i] + 40 * triplet[i + 1] + triplet[i + 2] + 1;
                        codewords.Add((byte)(packed >> 8));
                        codewords.Add((byte)packed);
                    }
                    break;
                }
                case Step.EdifactGroup:
                case Step.EdifactEnd:
                {
                    // Four six-bit values in three codewords; a group of three ends with the unlatch value 31.
                    int bits = 0;
                    for (int i = 0; i < 4; i++)
                        bits = bits << 6 | (i < length[state] ? input[position + i] & 0x3F : 0b011111);
                    codewords.Add((byte)(bits >> 16));
                    codewords.Add((byte)(bits >> 8));
                    codewords.Add((byte)bits);
                    break;
                }
                case Step.Base256:
                {
                    int count = length[state];
                    codewords.Add(LatchBase256);
                    // A run of up to 249 bytes takes one length codeword, a longer run two.
                    if (count <= 249)
                    {
                        AddRandomised(codewords, count);
                    }
                    else
                    {
                        AddRandomised(codewords, count / 250 + 249);
                        AddRandomised(codewords, count % 250);
                    }
                    for (int i = position; i < position + count; i++)
                        AddRandomised(codewords, input[i]);
                    break;
                }
            }
        }
    }
}
