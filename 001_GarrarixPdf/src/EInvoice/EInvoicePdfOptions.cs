using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Options for producing a complete electronic-invoice PDF: PDF/A conversion,
/// embedded descriptive metadata and mandatory validation. The default
/// conformance is PDF/A-3b.
/// </summary>
public sealed record EInvoicePdfOptions
{
    /// <summary>Default PDF/A-3b options.</summary>
    public static EInvoicePdfOptions Default { get; } = new();

    /// <summary>
    /// Defaults are PDF/A-3b, conversion that throws on problems it cannot fix, and validation on.
    /// Default is one shared instance; use with-expressions for changed copies.
    /// </summary>
    public EInvoicePdfOptions()
    {
        Conformance = PdfA.A3b;
        Conversion = PdfAConversionOptions.Default with { OnUnfixable = Unfixable.Throw };
        Validate = true;
    }

    /// <summary>Explicit non-PDF/A escape hatch: still validates, but may remain non-conformant.</summary>
    public PdfAConformance? Conformance { get; init; }
    /// <summary>
    /// The default here is set to throw on problems the conversion cannot fix.
    /// </summary>
    public PdfAConversionOptions Conversion { get; init; }

    /// <summary>Fail production when mandatory e-invoice checks or PDF/A conformance fail.</summary>
    public bool Validate { get; init; }

    /// <summary>
    /// Text stored in the XMP subject and PDF Keywords field. The profile is
    /// always added even when custom text is supplied.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>Append-only deterministic text box required by some e-invoice prints.</summary>
    public VisibleCheckMode VisibleCheck { get; init; } = VisibleCheckMode.None;

    /// <summary>Semantic validation profile used by <see cref="EInvoicePdfResult"/>.</summary>
    public EInvoiceValidationOptions Validation { get; init; } = EInvoiceValidationOptions.Default;
}
