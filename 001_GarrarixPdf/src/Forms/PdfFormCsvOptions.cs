namespace Garrarix.Pdf.Forms;

/// <summary>Options for exporting form data as CSV.</summary>
public sealed class PdfFormCsvOptions
{
    /// <summary>Options with the defaults.</summary>
    public static PdfFormCsvOptions Default { get; } = new();

    /// <summary>The field delimiter. Defaults to a comma.</summary>
    /// <remarks>Spreadsheet applications in some locales expect a semicolon.</remarks>
    public char Delimiter { get; init; } = ',';

    /// <summary>Whether to prefix a value that would be read as a formula.</summary>
    /// <remarks>Prefixes defused cells with a single quote, which spreadsheets render as text.</remarks>
    public bool EscapeFormulas { get; init; } = true;

    /// <summary>Whether to write a UTF-8 byte order mark, which spreadsheets use to detect the encoding.</summary>
    public bool ByteOrderMark { get; init; } = true;

    /// <summary>The separator between the checked values of a multi-select list box.</summary>
    public string MultiValueSeparator { get; init; } = " | ";
}
