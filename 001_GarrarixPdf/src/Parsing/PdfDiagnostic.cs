namespace Garrarix.Pdf.Parsing;

/// <summary>
/// One span of malformed input that was skipped or repaired instead of aborting the parse.
/// </summary>
/// <param name="Code">The machine-readable kind of problem.</param>
/// <param name="Message">A diagnostic message for humans.</param>
/// <param name="Offset">The byte offset at which the problem was detected.</param>
public sealed record PdfDiagnostic(PdfErrorCode Code, string Message, long Offset);
