using System;
using System.Collections.Generic;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Conformance;

/// <summary>The options for a conversion to PDF/A, including what the caller alone can supply: fonts and an intent profile.</summary>
public sealed record PdfAConversionOptions
{
    /// <summary>The default options.</summary>
    public static PdfAConversionOptions Default { get; } = new();

    /// <summary>What to do with a rule that cannot be repaired.</summary>
    public Unfixable OnUnfixable { get; init; }

    /// <summary>Gives a typeface for fonts the document does not embed.</summary>
    public Func<PdfFontRequest, OpenTypeFont?>? FontResolver { get; init; }

    /// <summary>Typefaces for named fonts the document does not embed.</summary>
    public IReadOnlyDictionary<string, OpenTypeFont>? FontReplacements { get; init; }

    /// <summary>Skips the fsType bit that forbids embedding a font, for fonts whose rights-holders licensed that use.</summary>
    public bool IgnoreFontEmbeddingRestrictions { get; init; }

    /// <summary>The ICC profile of the output condition.</summary>
    public ReadOnlyMemory<byte> OutputIntentProfile { get; init; }

    /// <summary>The registered name of the output condition, written to OutputConditionIdentifier.</summary>
    public string? OutputConditionIdentifier { get; init; }

    /// <summary>Reads untagged RGB as sRGB.</summary>
    public bool DeviceRgbAsSrgb { get; init; } = true;

    /// <summary>The CMYK profile assumed where none is said.</summary>
    /// <remarks>Empty makes no assumption.</remarks>
    public ReadOnlyMemory<byte> DeviceCmykProfile { get; init; }

    /// <summary>Generates the normal appearance of annotations that lack one.</summary>
    public bool GenerateAppearances { get; init; } = true;

    /// <summary>Removes the transparency the part forbids.</summary>
    public bool RemoveTransparency { get; init; }

    /// <summary>Removes embedded files whose relationship is forbidden rather than refusing the conversion.</summary>
    /// <remarks>PDF/A-1 permits no embedded file at all.</remarks>
    public bool RemoveForbiddenAttachments { get; init; }

    /// <summary>The date recorded as the conversion, or null to use the clock.</summary>
    public DateTimeOffset? ModificationDate { get; init; }

    /// <summary>The clock to read; null uses the system clock.</summary>
    public TimeProvider? Clock { get; init; }

    /// <summary>The save options; the conformance is stamped and the profile embedded regardless.</summary>
    public PdfSaveOptions? SaveOptions { get; init; }

    /// <summary>Custom XMP properties to write to the document's metadata.</summary>
    public IReadOnlyList<Document.AttachmentXmpProperty> XmpProperties { get; init; } = Array.Empty<Document.AttachmentXmpProperty>();

    /// <summary>Additional standards whose rules are checked alongside the target, repaired by the one pass.</summary>
    public IReadOnlyList<ConformanceStandard> AlsoCheck { get; init; } = Array.Empty<ConformanceStandard>();

    /// <summary>Additional production rules checked and repaired by the same pass.</summary>
    public IReadOnlyList<IConformanceRule> CustomRules { get; init; } = Array.Empty<IConformanceRule>();
}
