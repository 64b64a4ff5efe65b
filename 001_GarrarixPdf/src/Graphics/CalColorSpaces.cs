/*
 * Models calibrated gray and RGB color spaces and checks their CIE parameters when they are
 * constructed. CreateObject turns each one into a two-element array holding the family name and a
 * dictionary. Entries that equal their defaults (black point zero, gamma 1, identity matrix) are
 * left out, but the white point is always written. CieValues supplies the shared checks and the
 * D50 default white point.
 */
using System.Buffers.Text;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

public sealed class CalGrayColorSpace : PdfColorSpace
{
    public CalGrayColorSpace(
        (double X, double Y, double Z)? whitePoint = null,
        (double X, double Y, double Z)? blackPoint = null,
        double gamma = 1.0)
    {
        WhitePoint = CieValues.White(whitePoint, nameof(whitePoint));
        BlackPoint = CieValues.Black(blackPoint, nameof(blackPoint));
        Gamma = CieValues.Positive(gamma, nameof(gamma));
    }

    public (double X, double Y, double Z) WhitePoint { get; }

    public (double X, double Y, double Z) BlackPoint { get; }

    public double Gamma { get; }

    public override int ComponentCount => 1;

    public override PdfName Family => GraphicsNames.CalGray;

    protected internal override PdfObject? CreateObject(PdfResourceWriter writer)
    {
        var dictionary = new PdfDictionary
        {
            { GraphicsNames.WhitePoint, PdfValues.Numbers(WhitePoint.X, WhitePoint.Y, WhitePoint.Z) }
        };

        // Leaves out the default black point; a reader then assumes zero.
        if (BlackPoint != (0, 0, 0))
        {
            dictionary.Add(GraphicsNames.BlackPoint, PdfValues.Numbers(
                BlackPoint.X, BlackPoint.Y, BlackPoint.Z));
        }

        // Gamma 1 is the default, so it is only written when it differs.
        if (Gamma != 1)
            dictionary.Add(GraphicsNames.Gamma, PdfValues.Number(Gamma));

        return new PdfArray([GraphicsNames.CalGray, dictionary]);
    }
}

public sealed class CalRgbColorSpace : PdfColorSpace
{
    /// <summary>
    /// This array is shared by every instance built without a matrix. The sequence comparison in
    /// CreateObject uses it to decide whether the Matrix entry can be omitted.
    /// </summary>
    private static readonly double[] IdentityMatrix =
        [1, 0, 0,
         0, 1, 0,
         0, 0, 1];

    private readonly double[] _matrix;

    /// <summary>
    /// A ready-made shared instance with fixed white point, gamma and matrix. It still passes the
    /// usual constructor checks, because the white point has Y = 1.
    /// </summary>
    public static CalRgbColorSpace Srgb { get; } = new(
        whitePoint: (0.9505, 1, 1.089),
        gamma: (2.2, 2.2, 2.2),
        matrix:
        [
            0.4124, 0.2126, 0.0193,
            0.3576, 0.7152, 0.1192,
            0.1805, 0.0722, 0.9505
        ]);

    public CalRgbColorSpace(
        (double X, double Y, double Z)? whitePoint = null,
        (double X, double Y, double Z)? blackPoint = null,
        (double X, double Y, double Z)? gamma = null,
        IReadOnlyList<double>? matrix = null)
    {
        WhitePoint = CieValues.White(whitePoint, nameof(whitePoint));
        BlackPoint = CieValues.Black(blackPoint, nameof(blackPoint));
        // A null gamma means (1, 1, 1). All three components are checked against the same
        // parameter name.
        var g = gamma ?? (1, 1, 1);
        Gamma = (
            CieValues.Positive(g.X, nameof(gamma)),
            CieValues.Positive(g.Y, nameof(gamma)),
            CieValues.Positive(g.Z, nameof(gamma)));
        if (matrix is not null && (matrix.Count != 9 || matrix.Any(v => !double.IsFinite(v))))
            throw new ArgumentException("The matrix needs nine finite values.", nameof(matrix));
        // Copies a caller's matrix so later changes to their list cannot change the color space.
        _matrix = matrix is null ? IdentityMatrix : matrix.ToArray();
    }

    public (double X, double Y, double Z) WhitePoint { get; }

    public (double X, double Y, double Z) BlackPoint { get; }

    public (double X, double Y, double Z) Gamma { get; }

    public IReadOnlyList<double> Matrix => _matrix;

    public override int ComponentCount => 3;

    public override PdfName Family => GraphicsNames.CalRGB;

    protected internal override PdfObject? CreateObject(PdfResourceWriter writer)
    {
        var dictionary = new PdfDictionary
        {
            { GraphicsNames.WhitePoint, PdfValues.Numbers(WhitePoint.X, WhitePoint.Y, WhitePoint.Z) }
        };

        if (BlackPoint != (0, 0, 0))
        {
            dictionary.Add(GraphicsNames.BlackPoint, PdfValues.Numbers(
                BlackPoint.X, BlackPoint.Y, BlackPoint.Z));
        }

        if (Gamma != (1, 1, 1))
            dictionary.Add(GraphicsNames.Gamma, PdfValues.Numbers(Gamma.X, Gamma.Y, Gamma.Z));

        // Compares values rather than references, so a caller-supplied identity matrix is also
        // omitted.
        if (!_matrix.AsSpan().SequenceEqual(IdentityMatrix))
            dictionary.Add(GraphicsNames.Matrix, PdfValues.Numbers(_matrix));

        return new PdfArray([GraphicsNames.CalRGB, dictionary]);
    }
}

internal static class CieValues
{
    public static (double X, double Y, double Z) D50 => (0.9642, 1, 0.8249);

    public static (double X, double Y, double Z) White(
        (double X, double Y, double Z)? value,
        string name)
    {
        // Y must equal exactly 1, so a white point scaled to another luminance is rejected.
        var white = value ?? D50;
        if (white.Y != 1 || white.X <= 0 || white.Z <= 0
            || !double.IsFinite(white.X) || !double.IsFinite(white.Z))
        {
            throw new ArgumentException(
                "The white point must have Y = 1 and positive, finite X and Z.", name);
        }

        return white;
    }

    public static (double X, double Y, double Z) Black(
        (double X, double Y, double Z)? value,
        string name)
    {
        var black = value ?? (0, 0, 0);
        // NaN fails every comparison. The finite check on the sum therefore catches NaN and
        // infinity in any component.
        if (black.X < 0 || black.Y < 0 || black.Z < 0
            || !double.IsFinite(black.X + black.Y + black.Z))
            throw new ArgumentException("The black point must have finite values of at least 0.", name);
        return black;
    }

    public static double Positive(double value, string name)
    {
        // Written as !(value > 0) so that NaN is rejected too. The IsFinite check then rejects
        // positive infinity.
        if (!(value > 0) || !double.IsFinite(value))
            throw new ArgumentOutOfRangeException(name, value, "The gamma must be a positive number.");
        return value;
    }
}
