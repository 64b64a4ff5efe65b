namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Reed-Solomon codes over GF(256), as QR Code and Data Matrix use them: the check codewords of a block,
/// and the correction of a received block.
/// </summary>
internal sealed class ReedSolomon
{
    /// <summary>QR Code's field, x^8 + x^4 + x^3 + x^2 + 1, with the generator's roots from α^0.</summary>
    public static ReedSolomon Qr { get; } = new(0x11D, 0);

    /// <summary>Data Matrix's field, x^8 + x^5 + x^3 + x^2 + 1, with the generator's roots from α^1.</summary>
    public static ReedSolomon DataMatrix { get; } = new(0x12D, 1);

    private readonly byte[] _exp = new byte[512];
    private readonly int[] _log = new int[256];
    private readonly int _firstRoot;

    private ReedSolomon(int polynomial, int firstRoot)
    {
        _firstRoot = firstRoot;
        int x = 1;
        for (int i = 0; i < 255; i++)
        {
            _exp[i] = (byte)x;
            _log[x] = i;
            x <<= 1;
            if (x >= 256) x ^= polynomial;
        }
        // Doubled, so a product can index the sum of two logs without reducing it.
        for (int i = 255; i < 512; i++) _exp[i] = _exp[i - 255];
    }

    private byte Multiply(int a, int b) => a == 0 || b == 0 ? (byte)0 : _exp[_log[a] + _log[b]];

    private byte Divide(int a, int b) => a == 0 ? (byte)0 : _exp[_log[a] + 255 - _log[b]];

    private byte Power(int exponent) => _exp[((exponent % 255) + 255) % 255];

    /// <summary>The generator polynomial of the given degree, leading coefficient first.</summary>
    private byte[] Generator(int degree)
    {
        var generator = new byte[degree + 1];
        generator[0] = 1;
        for (int i = 0; i < degree; i++)
        {
            byte root = Power(i + _firstRoot);
            // Multiplies by (x - root), from the end so each step still reads the previous product.
            for (int j = i + 1; j >= 1; j--)
                generator[j] ^= Multiply(generator[j - 1], root);
        }
        return generator;
    }

    /// <summary>Computes the check codewords of <paramref name="data"/> into <paramref name="ecc"/>, as many as it holds.</summary>
    public void Encode(ReadOnlySpan<byte> data, Span<byte> ecc)
    {
        int degree = ecc.Length;
        byte[] generator = Generator(degree);
        ecc.Clear();
        foreach (byte b in data)
        {
            byte lead = (byte)(b ^ ecc[0]);
            for (int i = 0; i < degree - 1; i++)
                ecc[i] = (byte)(ecc[i + 1] ^ Multiply(lead, generator[i + 1]));
            ecc[degree - 1] = Multiply(lead, generator[degree]);
        }
    }

    /// <summary>
    /// Corrects a received block in place, data then its <paramref name="eccCount"/> check codewords.
    /// False when the block holds more errors than the code can correct.
    /// </summary>
    public bool Correct(Span<byte> block, int eccCount)
    {
        int n = block.Length;
        // The syndromes: the block read as a polynomial, highest power first, at each root.
        var syndromes = new byte[eccCount];
        bool clean = true;
        for (int i = 0; i < eccCount; i++)
        {
            byte root = Power(i + _firstRoot), value = 0;
            foreach (byte b in block) value = (byte)(Multiply(value, root) ^ b);
            syndromes[i] = value;
            clean &= value == 0;
        }
        if (clean) return true;

        // Berlekamp-Massey finds the error locator, lowest power first.
        var locator = new byte[eccCount + 1];
        var previous = new byte[eccCount + 1];
        locator[0] = previous[0] = 1;
        int length = 0, shift = 1;
        byte lastDiscrepancy = 1;
        for (int k = 0; k < eccCount; k++)
        {
            byte discrepancy = syndromes[k];
            for (int i = 1; i <= length; i++) discrepancy ^= Multiply(locator[i], syndromes[k - i]);
            if (discrepancy == 0)
            {
                shift++;
                continue;
            }
            byte scale = Divide(discrepancy, lastDiscrepancy);
            if (2 * length <= k)
            {
                var saved = (byte[])locator.Clone();
                for (int i = shift; i <= eccCount; i++) locator[i] ^= Multiply(scale, previous[i - shift]);
                length = k + 1 - length;
                previous = saved;
                lastDiscrepancy = discrepancy;
                shift = 1;
            }
            else
            {
                for (int i = shift; i <= eccCount; i++) locator[i] ^= Multiply(scale, previous[i - shift]);
                shift++;
            }
        }
        if (2 * length > eccCount) return false;

        // The roots of the locator give the error positions (Chien search).
        var positions = new List<int>(length);
        for (int p = 0; p < n; p++)
        {
            // Position p from the start is power n - 1 - p; its locator root is α^-(n-1-p).
            byte inverse = Power(-(n - 1 - p)), value = 0;
            for (int i = length; i >= 0; i--) value = (byte)(Multiply(value, inverse) ^ locator[i]);
            if (value == 0) positions.Add(p);
        }
        if (positions.Count != length) return false;

        // The evaluator Ω = S·Λ mod x^eccCount, then Forney's formula for each magnitude.
        var evaluator = new byte[eccCount];
        for (int i = 0; i < eccCount; i++)
            for (int j = 0; j <= Math.Min(i, length); j++)
                evaluator[i] ^= Multiply(syndromes[i - j], locator[j]);
        foreach (int p in positions)
        {
            int power = n - 1 - p;
            byte x = Power(power), inverse = Power(-power);
            byte omega = 0;
            for (int i = eccCount - 1; i >= 0; i--) omega = (byte)(Multiply(omega, inverse) ^ evaluator[i]);
            // The formal derivative keeps the odd terms only.
            byte derivative = 0;
            for (int i = 1; i <= length; i += 2) derivative ^= Multiply(locator[i], Power(-power * (i - 1)));
            if (derivative == 0) return false;
            byte magnitude = Divide(omega, derivative);
            // With roots from α^b the magnitude carries an extra factor x^(1-b).
            magnitude = Multiply(magnitude, Power(power * (1 - _firstRoot)));
            block[p] ^= magnitude;
        }

        // A correction that leaves nonzero syndromes was a miscorrection.
        for (int i = 0; i < eccCount; i++)
        {
            byte root = Power(i + _firstRoot), value = 0;
            foreach (byte b in block) value = (byte)(Multiply(value, root) ^ b);
            if (value != 0) return false;
        }
        return true;
    }
}
