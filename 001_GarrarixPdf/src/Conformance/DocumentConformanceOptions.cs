using System;
using System.Collections.Generic;
using Garrarix.Pdf.Fonts;

namespace Garrarix.Pdf.Conformance;

/// <summary>Options for validating a document against the rule catalog.</summary>
public sealed record DocumentConformanceOptions
{
    /// <summary>
    /// This is a shared instance with every default: it throws on unfixable profiles and has no
    /// font resolver, language, custom rules, or PDF/A or PDF/X options. Its init-only properties
    /// cannot be altered, so derive variants with a with-expression.
    /// </summary>
    public static DocumentConformanceOptions Default { get; } = new();

    /// <summary>What to do when the selected PDF/X profile cannot be corrected automatically:
    /// throw (the default) or keep the failed check in the report.</summary>
    public Unfixable OnUnfixable { get; init; } = Unfixable.Throw;

    /// <summary>Where to obtain an embeddable font from (for the PDF/X font-embedding rule). We ship no
    /// fonts, so there is no implicit resolver.</summary>
    public Func<PdfFontRequest, OpenTypeFont>? FontResolver { get; init; }

    /// <summary>The document language recorded in the PDF/X OutputIntent, e.g. <c>"de-DE"</c>. Optional.</summary>
    public string? Language { get; init; }

    /// <summary>Custom rules to add to the catalog.</summary>
    public IReadOnlyList<IConformanceRule> CustomRules { get; init; } = Array.Empty<IConformanceRule>();

    /// <summary>Options for the PDF/A conversion.</summary>
    public PdfAConversionOptions? PdfA { get; init; }

    /// <summary>Options for the PDF/X conversion.</summary>
    public PdfXConversionOptions? PdfX { get; init; }
}
