namespace Garrarix.Pdf.Objects;

/// <summary>A resolver that can hand out the data of a stream too large for the window being parsed.</summary>
internal interface IPdfStreamDataSource
{
    /// <summary>The data of <paramref name="length"/> bytes at file offset <paramref name="offset"/>, or null to read a larger window instead.</summary>
    IDeferredStreamData? DeferStreamData(PdfDictionary dictionary, long offset, long length);
}
