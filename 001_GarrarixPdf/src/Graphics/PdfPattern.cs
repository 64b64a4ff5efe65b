namespace Garrarix.Pdf.Graphics;

/// <summary>
/// A pattern dictionary (PDF 32000-1:2008 §8.7).
/// </summary>
/// <remarks>
/// Patterns paint a fill or stroke with repeated content (<see cref="PdfTilingPattern"/>) or a
/// gradient (<see cref="PdfShadingPattern"/>).
/// </remarks>
public abstract class PdfPattern : PdfResource
{
    private PdfMatrix _matrix = PdfMatrix.Identity;

    private protected PdfPattern() : base(PdfResourceKind.Pattern)
    {
    }

    /// <summary>
    /// Gets the matrix that maps the pattern's coordinate space into the page's (the dictionary's
    /// <c>Matrix</c>, default identity).
    /// </summary>
    public PdfMatrix Matrix
    {
        get => _matrix;
        init => _matrix = value;
    }

    internal PdfPattern Shifted(double dx, double dy)
    {
        // MemberwiseClone is shallow: the copy shares every reference member, such as a tiling
        // pattern's canvas or a shading, with the original. Only the matrix is replaced.
        var copy = (PdfPattern)MemberwiseClone();
        copy._matrix = _matrix * PdfMatrix.Translation(dx, dy);
        return copy;
    }

    private protected void AddMatrix(Objects.PdfDictionary dictionary)
    {
        // An identity matrix is left out, since identity is the dictionary's default.
        if (!Matrix.IsIdentity)
        {
            dictionary.Add(GraphicsNames.Matrix, Matrix.ToPdfArray());
        }
    }
}
