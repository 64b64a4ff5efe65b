namespace Garrarix.Pdf.Document;

/// <summary>One run of pages a print takes, as printed page numbers.</summary>
/// <param name="FirstPage">The printed number of the first page of the run.</param>
/// <param name="LastPage">The printed number of the last page of the run.</param>
public sealed record PdfPrintPageRange(int FirstPage, int LastPage);
