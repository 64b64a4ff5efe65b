namespace Garrarix.Pdf.Document;

/// <summary>
/// The page scaling a print dialog offers first (/PrintScaling).
/// </summary>
public enum PdfPrintScaling
{
    /// <summary>
    /// The reader's own default (/AppDefault).
    /// </summary>
    AppDefault,

    /// <summary>
    /// No scaling (/None).
    /// </summary>
    None,
}
