namespace Garrarix.Pdf.Tools;

/// <summary>
/// IPP-visible attributes from <c>Get-Printer-Attributes</c> (RFC 8011 §4.2.5), aggregated across
/// all returned attribute-groups.
/// </summary>
/// <remarks>
/// Multi-valued member-attributes (document formats, media names, and similar) carry one element
/// per declared value, in the order the printer reported them. The same attribute name may appear
/// in several IPP groups; on scalar collisions the last group read wins, except
/// <see cref="DocumentFormats"/> which is the union of
/// <c>document-format-supported</c> and <c>document-format-ready</c>.
/// </remarks>
public sealed record PdfPrinterAttributes
{
    /// <summary>IPP <c>status-code</c> from the response header.</summary>
    public int StatusCode { get; init; }

    /// <summary><c>StatusCode</c> as its canonical IPP keyword, e.g. <c>successful-ok</c>.</summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>True when <c>StatusCode</c> is below <c>0x0100</c>.</summary>
    public bool Succeeded => StatusCode < 0x0100;

    /// <summary><c>printer-name</c> member-attribute, when reported.</summary>
    public string? Name { get; init; }

    /// <summary><c>printer-make-and-model</c> member-attribute, when reported.</summary>
    public string? MakeAndModel { get; init; }

    /// <summary>
    /// <c>printer-state</c> member-attribute (RFC 8011 §5.4.11) rendered as its keyword: one of
    /// <c>idle</c>, <c>processing</c>, <c>stopped</c>.
    /// </summary>
    public string? State { get; init; }

    /// <summary><c>printer-state-reasons</c> member-attribute, one entry per reason keyword.</summary>
    public IReadOnlyList<string> StateReasons { get; init; } = [];

    /// <summary>Union of <c>document-format-supported</c> and <c>document-format-ready</c>, in first-seen order.</summary>
    public IReadOnlyList<string> DocumentFormats { get; init; } = [];

    /// <summary><c>sides-supported</c> member-attribute, one entry per duplexing mode keyword.</summary>
    public IReadOnlyList<string> Sides { get; init; } = [];

    /// <summary><c>media-supported</c> member-attribute, one entry per media-size keyword.</summary>
    public IReadOnlyList<string> Media { get; init; } = [];

    /// <summary>True when <c>application/pdf</c> is among <see cref="DocumentFormats"/>.</summary>
    public bool SupportsPdf => DocumentFormats.Any(f => string.Equals(f, "application/pdf", StringComparison.OrdinalIgnoreCase));
}
