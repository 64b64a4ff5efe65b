namespace Garrarix.Pdf.Objects;

/// <summary>The object number and generation that name an indirect object.</summary>
/// <param name="Number">The object number.</param>
/// <param name="Generation">The generation number.</param>
public readonly record struct PdfObjectId(int Number, int Generation)
{
    /// <inheritdoc />
    public override string ToString() => $"{Number} {Generation}";
}
