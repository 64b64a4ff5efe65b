namespace Garrarix.Pdf.Templates.Conversion;

/// <summary>
/// One item of a conversion report. <paramref name="Element"/> is the element the note belongs to,
/// <paramref name="Name"/> its <c>Name</c> when it has one, <paramref name="Line"/> its line in the
/// report definition, and <paramref name="Message"/> says what was approximated or not converted.
/// </summary>
public sealed record RdlConversionNote(
    RdlConversionNoteKind Kind, string Element, string? Name, int Line, string Message);
