/*
 * Computes Reed-Solomon check words over GF(2^n) for 4, 6, 8, 10 and 12-bit symbols, each field
 * built once from its polynomial with exponent and logarithm tables. Of returns the shared
 * instance for a width and throws for any other width. Encode uses the tables through Multiply to
 * build a generator and divide the data by it.
 */
using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Barcodes;

internal sealed class AztecReedSolomon
{
    private static readonly Dictionary<int, AztecReedSolomon> Fields = new()
    {
        [4] = new(4, 0x13),
        [6] = new(6, 0x43),
        [8] = new(8, 0x12D),
        [10] = new(10, 0x409),
        [12] = new(12, 0x1069),
    };

    private readonly int[] _exp;
    private readonly int[] _log;
    private readonly int _size;

    /// <summary>
    /// In GF(16) with 0x13, doubling 8 gives 16, which reduces to 16 ^ 0x13 = 3.
    /// </summary>
    private AztecReedSolomon(int bits, int polynomial)
    {
        _size = 1 << bits;
        _exp = new int[2 * _size];
        _log = new int[_size];

        int power = 1;
        for (int index = 0; index < _size - 1; index++)
        {
            _exp[index] = power;
            _log[power] = index;
            power <<= 1;
            if (power >= _size)
            {
                power ^= polynomial;
            }
        }

        // exp is repeated to twice its length so Multiply can add two logs without a modulo.
        for (int index = _size - 1; index < 2 * _size; index++)
        {
            _exp[index] = _exp[index - (_size - 1)];
        }
    }

    public static AztecReedSolomon Of(int bits) => Fields[bits];

    /// <summary>Computes the checkwords for <paramref name="data"/> into <paramref name="ecc"/>.</summary>
    public void Encode(ReadOnlySpan<int> data, Span<int> ecc)
    {
        int degree = ecc.Length;
        var generator = new int[degree + 1];
        generator[0] = 1;
        // generator is the product of (x + α^i) for i = 1..degree, highest power first.
        for (int i = 1; i <= degree; i++)
        {
            int root = _exp[i % (_size - 1)];
            for (int j = i; j >= 1; j--)
            {
                generator[j] ^= Multiply(generator[j - 1], root);
            }
        }

        ecc.Clear();
        // Shift-register division: ecc ends as the remainder of data times x^degree, highest power
        // first; ecc must be non-empty and data values below the field size.
        foreach (int coefficient in data)
        {
            int lead = coefficient ^ ecc[0];
            for (int i = 0; i < degree - 1; i++)
            {
                ecc[i] = ecc[i + 1] ^ Multiply(lead, generator[i + 1]);
            }

            ecc[degree - 1] = Multiply(lead, generator[degree]);
        }
    }

    private int Multiply(int a, int b) => a != 0 && b != 0 ? _exp[_log[a] + _log[b]] : 0;
}
