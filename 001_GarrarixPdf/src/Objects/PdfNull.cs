namespace Garrarix.Pdf.Objects;

/// <summary>The null object; one instance serves every use.</summary>
public sealed class PdfNull : PdfObject
{
    private PdfNull() { }

    /// <summary>The null object.</summary>
    public static PdfNull Instance { get; } = new();

    /// <inheritdoc />
    public override PdfObjectKind Kind => PdfObjectKind.Null;

    /// <inheritdoc />
    public override string ToString() => "null";
}
