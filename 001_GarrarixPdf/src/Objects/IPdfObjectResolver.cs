namespace Garrarix.Pdf.Objects;

/// <summary>Looks up an indirect object by its number and generation.</summary>
public interface IPdfObjectResolver
{
    /// <summary>The object <paramref name="id"/> names, or <see cref="PdfNull.Instance"/> when there is none.</summary>
    PdfObject Resolve(PdfObjectId id);
}
