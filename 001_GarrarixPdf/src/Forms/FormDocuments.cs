using System.Collections.Generic;
using System.Text.Json;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// How a field is drawn when its appearance is generated: the font, its size (zero shrinks the text
/// to the widget) and the palette.
/// </summary>
public sealed record PdfFieldStyle
{
    /// <summary>The style a form is completed with when none is given: Helvetica 12 with a grey border.</summary>
    public static PdfFieldStyle Default { get; } = new();

    /// <summary>
    /// Unless set, text is Helvetica in black.
    /// </summary>
    public PdfStandardFont Font { get; init; } = PdfStandardFont.Helvetica;

    /// <summary>Zero shrinks the text to the widget.</summary>
    public double FontSize { get; init; } = 12;

    public PdfColor TextColor { get; init; } = DeviceGray.Black;

    /// <summary>Null draws no border.</summary>
    public PdfColor? BorderColor { get; init; } = DeviceGray.Of(0.5);

    /// <summary>Null leaves the widget transparent.</summary>
    public PdfColor? BackgroundColor { get; init; }

    /// <summary>The thickness of the border, in points.</summary>
    public double BorderWidth { get; init; } = 1;

    /// <summary>The horizontal placement of a text field's text.</summary>
    public PdfTextAlignment Alignment { get; init; } = PdfTextAlignment.Left;

    /// <summary>
    /// The optional content group the appearance sits in, so that a viewer can toggle the filled
    /// text apart from the form itself; null leaves it part of the page.
    /// </summary>
    public PdfOptionalContent? Layer { get; init; }
}

/// <summary>
/// What a completion pass did with a fill-in document: the field names it completed and those the
/// form does not hold.
/// </summary>
public sealed record class PdfFormFillResult(IReadOnlyList<string> Filled, IReadOnlyList<string> Unknown)
{
    /// <summary>The field names computed from the others by their calculation scripts, in calculation order.</summary>
    public IReadOnlyList<string> Calculated { get; init; } = [];

    /// <summary>The problems found with the fields' scripts.</summary>
    public IReadOnlyList<PdfFieldScriptIssue> ScriptIssues { get; init; } = [];

    /// <summary>
    /// The names whose value was given for a page the field is not shown on: such an instance stays
    /// empty, because a field drawn on no page is part of none.
    /// </summary>
    public IReadOnlyList<string> UnplacedInstances { get; init; } = [];
}

/// <summary>How a document of form field values is written as JSON.</summary>
public sealed record PdfFormJsonOptions
{
    /// <summary>
    /// Unless set, names stay flat, output is indented, and empty names are written.
    /// </summary>
    public static PdfFormJsonOptions Default { get; } = new();

    /// <summary>Nests the dotted parts of a name as objects rather than keeping each name flat.</summary>
    public bool Nested { get; init; }

    /// <summary>Writes the document indented rather than on one line.</summary>
    public bool Indented { get; init; } = true;

    /// <summary>Includes the names that hold nothing.</summary>
    public bool IncludeEmpty { get; init; } = true;
}

/// <summary>How a document of form field values is written as CSV.</summary>
public sealed record PdfFormCsvOptions
{
    /// <summary>
    /// Unless set, values are comma-delimited, instance values are joined by "; ", and neither a
    /// byte order mark nor formula escaping is used.
    /// </summary>
    public static PdfFormCsvOptions Default { get; } = new();

    public char Delimiter { get; init; } = ',';

    /// <summary>Separates the values a field takes when it has more than one instance.</summary>
    public string MultiValueSeparator { get; init; } = "; ";

    public bool ByteOrderMark { get; init; }

    /// <summary>Writes a leading apostrophe into any value a spreadsheet would read as a formula.</summary>
    public bool EscapeFormulas { get; init; }
}

/// <summary>The form of a document.</summary>
public static class PdfFormDocumentExtensions
{
    /// <summary>
    /// An extension block gives every PdfDocument a Form property. Each read calls PdfForm.Of again
    /// rather than storing a result here.
    /// </summary>
    extension(PdfDocument document)
    {
        /// <summary>The AcroForm of the document: its interactive form fields.</summary>
        public PdfForm Form => PdfForm.Of(document);
    }
}
