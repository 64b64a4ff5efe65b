using System;
using System.Collections.Generic;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Options for converting a document to a PDF/X standard.
/// </summary>
public sealed record PdfXConversionOptions
{
    /// <summary>
    /// The shared defaults.
    /// </summary>
    public static PdfXConversionOptions Default { get; } = new();

    /// <summary>What to do with a problem the converter cannot repair.</summary>
    public Unfixable OnUnfixable { get; init; } = Unfixable.Proceed;

    /// <summary>
    /// The destination profile (<c>/DestOutputProfile</c>) — an ICC profile's bytes.
    /// </summary>
    public ReadOnlyMemory<byte> OutputIntentProfile { get; init; }

    /// <summary>
    /// <c>/OutputConditionIdentifier</c> — the print condition, e.g. <c>"FOGRA39"</c>.
    /// </summary>
    public string OutputConditionIdentifier { get; init; } = "";

    /// <summary>
    /// <c>/OutputCondition</c> — optional human-readable description.
    /// </summary>
    public string OutputCondition { get; init; } = "";

    /// <summary>
    /// <c>/RegistryName</c> of the output intent.
    /// </summary>
    public string RegistryName { get; init; } = "";

    /// <summary>Whether <c>/Trapped</c> is generated when supplying the Info dictionary.</summary>
    public bool Trapped { get; init; } = true;

    /// <summary>What the writer puts in the output's <c>/Title</c> when the source supplies none.</summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// Treat an uncalibrated <c>DeviceRGB</c> as sRGB.  <see langword="true"/> by default.
    /// </summary>
    public bool DeviceRgbAsSrgb { get; init; } = true;

    /// <summary>
    /// Whether <c>/OP</c> is turned off where <c>/OPM</c> is 1.  <see langword="true"/> by default.
    /// </summary>
    public bool TurnOffWhiteOverprint { get; init; } = true;

    /// <summary>
    /// Supplies the font a font repair needs — given the requested face, return the
    /// <see cref="OpenTypeFont"/> to embed in its place.
    /// </summary>
    public Func<PdfFontRequest, OpenTypeFont>? FontResolver { get; init; }

    /// <summary>
    /// An explicit <c>PostScriptName</c> → <see cref="OpenTypeFont"/> replacement table.
    /// </summary>
    public IReadOnlyDictionary<string, OpenTypeFont>? FontReplacements { get; init; }

    /// <summary>
    /// Embed a face even where its licence forbids it — <see langword="false"/> by default.
    /// </summary>
    public bool IgnoreFontEmbeddingRestrictions { get; init; }

    /// <summary>
    /// The Info-dictionary <c>/ModDate</c> of the conformant output.
    /// </summary>
    /// <remarks>
    /// <see langword="null"/> reads it from <see cref="Clock"/>.
    /// </remarks>
    public DateTimeOffset? ModificationDate { get; init; }

    /// <summary>
    /// The time source used when <see cref="ModificationDate"/> is unset.
    /// </summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>
    /// Forwarded to the writer.
    /// </summary>
    public PdfSaveOptions SaveOptions { get; init; } = new();

    /// <summary>
    /// Further standards the output is checked against, beyond the target itself.
    /// </summary>
    public IReadOnlyList<ConformanceStandard> AlsoCheck { get; init; } = Array.Empty<ConformanceStandard>();

    /// <summary>
    /// Extra rules to run besides the built-in ones.
    /// </summary>
    public IReadOnlyList<IConformanceRule> CustomRules { get; init; } = Array.Empty<IConformanceRule>();
}
