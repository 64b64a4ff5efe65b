using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Writing;

/// <summary>
/// A replacement for one indirect object, with the <see cref="Generation"/> it is written at.
/// </summary>
internal sealed record ObjectEdit(PdfObject Value, int Generation);
