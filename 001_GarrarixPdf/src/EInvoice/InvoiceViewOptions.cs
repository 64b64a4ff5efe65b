using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Fonts;

namespace Garrarix.Pdf.EInvoice;

/// <summary>How an invoice is rendered into its human-readable view.</summary>
public sealed record InvoiceViewOptions
{
    /// <summary>The language of the view's labels.</summary>
    public InvoiceViewLanguage Language { get; init; }

    /// <summary>Whether each label also carries its business-term identifier; on by default.</summary>
    public bool ShowTermIds { get; init; } = true;

    /// <summary>A validation result rendered with the view.</summary>
    public EInvoiceValidationResult? Validation { get; init; }

    /// <summary>Notes on how the source document was converted into the invoice model, for a view converted from another standard.</summary>
    public IReadOnlyList<string> ConversionNotes { get; init => field = value ?? []; } = [];

    /// <summary>Whether the invoice documents are embedded in the view as attachments; on by default.</summary>
    public bool EmbedAttachments { get; init; } = true;

    /// <summary>
    /// A structured XML document embedded with the view, named by <see cref="SourceXmlFileName"/>; empty by default.
    /// </summary>
    public ReadOnlyMemory<byte> SourceXml { get; init; } = default;

    /// <summary>The name the structured data is registered under; <c>invoice.xml</c> by default.</summary>
    public string SourceXmlFileName { get; init; } = "invoice.xml";

    /// <summary>Font for the view's text.</summary>
    public OpenTypeFont? Font { get; init; }

    /// <summary>Bold face for the view's emphasis.</summary>
    public OpenTypeFont? BoldFont { get; init; }

    /// <summary>Fallback faces for characters the primary lacks.</summary>
    public IReadOnlyList<OpenTypeFont> FallbackFonts { get; init => field = value ?? []; } = [];

    /// <summary>An optional resolver of the font for a font request.</summary>
    public Func<PdfFontRequest, OpenTypeFont>? FontResolver { get; init; }

    /// <summary>The PDF/A level the output targets; PDF/A-3a by default.</summary>
    public PdfAConformance? Conformance { get; init; } = PdfA.A3a;

    /// <summary>The shared default.</summary>
    public static InvoiceViewOptions Default { get; } = new();
}

/// <summary>One labelled field of the rendered view: its business term, label and value.</summary>
public sealed record InvoiceViewField(string Term, string Label, string Value);

/// <summary>A titled group of fields in the view, such as a party or an adjustment.</summary>
public sealed record InvoiceViewSection(string Term, string Title)
{
    /// <summary>The fields directly in the section.</summary>
    public IReadOnlyList<InvoiceViewField> Fields { get; init; } = [];

    /// <summary>Nested sections (an adjustment's tax breakdown, an invoice line's detail).</summary>
    public IReadOnlyList<InvoiceViewSection> Sections { get; init; } = [];
}
