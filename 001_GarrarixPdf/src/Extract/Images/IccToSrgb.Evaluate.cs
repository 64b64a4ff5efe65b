namespace Garrarix.Pdf.Extract.Images;

internal sealed partial class IccToSrgb
{
    /// <summary>
    /// Carries one colour through the profile's lookup (A curves, the grid, M curves and matrix, B curves;
    /// or the input curves, grid and output curves of a version 2 table) into its connection space, and
    /// from there, adapted from D50 to D65 by the Bradford transform, to gamma-encoded sRGB from 0 to 1.
    /// </summary>
    private (double R, double G, double B) Evaluate(ReadOnlySpan<double> values)
    {
        Span<double> a = stackalloc double[_input.Length];
        for (int i = 0; i < a.Length; i++)
            a[i] = _input[i].Evaluate(Math.Clamp(i < values.Length ? values[i] : 0, 0, 1));

        Span<double> pcs = stackalloc double[3];
        if (_clut is not null)
            Interpolate(a, pcs);
        else
            for (int i = 0; i < 3; i++) pcs[i] = i < a.Length ? a[i] : 0;

        if (_middle is not null && _matrix is not null)
        {
            Span<double> m = stackalloc double[3];
            for (int i = 0; i < 3; i++) m[i] = _middle[i].Evaluate(Math.Clamp(pcs[i], 0, 1));
            // Nine coefficients by rows, then the three offsets.
            for (int i = 0; i < 3; i++)
                pcs[i] = _matrix[3 * i] * m[0] + _matrix[3 * i + 1] * m[1] + _matrix[3 * i + 2] * m[2] + _matrix[9 + i];
        }

        for (int i = 0; i < 3; i++) pcs[i] = _output[i].Evaluate(Math.Clamp(pcs[i], 0, 1));

        double x, y, z;
        if (_lab)
        {
            // Version 2 16-bit tables put L = 100 and a, b = 127 at 0xFF00 rather than 0xFFFF.
            double scale = _legacyLab ? 65535.0 / 65280.0 : 1.0;
            double l = pcs[0] * scale * 100, aStar = pcs[1] * scale * 255 - 128, bStar = pcs[2] * scale * 255 - 128;
            double fy = (l + 16) / 116;
            x = WhiteX * LabInverse(fy + aStar / 500);
            y = LabInverse(fy);
            z = WhiteZ * LabInverse(fy - bStar / 200);
        }
        else
        {
            // The connection space's XYZ is encoded as u1Fixed15: 1.0 at 0x8000 of 0xFFFF.
            const double xyz = 65535.0 / 32768.0;
            x = pcs[0] * xyz;
            y = pcs[1] * xyz;
            z = pcs[2] * xyz;
        }

        // XYZ under D50 to linear sRGB, with the Bradford adaptation to D65 folded in.
        double r = 3.1338561 * x - 1.6168667 * y - 0.4906146 * z;
        double g = -0.9787684 * x + 1.9161415 * y + 0.0334540 * z;
        double b = 0.0719453 * x - 0.2289914 * y + 1.4052427 * z;
        return (Gamma(r), Gamma(g), Gamma(b));
    }
}
