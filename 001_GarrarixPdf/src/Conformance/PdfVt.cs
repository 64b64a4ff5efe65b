/*
 * Parses text into the single PDF/VT-1 level, detects a claimed level from the file's XMP
 * metadata, and converts a file by first writing the given parts and then running the PDF/X-4
 * conversion with VT-1 added to the extra checks. A PdfVtConformance checks its PDF/X base before
 * its own VT rules, and the base runs only if the shared run has not already marked it checked.
 * Levels compare equal by ordinal name. PdfVtPart gives a page range as a one-based first page and
 * a count.
 */
using System.Diagnostics.CodeAnalysis;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// PDF/VT (ISO 16612-2) — an overlay of PDF/X for printing variable data: parsing, detecting and converting to its levels.
/// </summary>
public static class PdfVt
{
    public static PdfVtConformance Vt1 { get; } = new("PDF/VT-1");

    public static IReadOnlyList<PdfVtConformance> All { get; } = [Vt1];

    public static bool TryParse(string? text, [NotNullWhen(true)] out PdfVtConformance? level)
    {
        level = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // For example, " PDF/VT-1 " becomes "pdf/vt-1", loses the "pdf/vt" prefix to leave "-1",
        // and then trims to "1", which yields Vt1.
        var normalized = text.Trim().ToLowerInvariant();
        foreach (var prefix in (string[])["pdf/vt", "pdf-vt", "pdfvt", "vt"])
        {
            // Only the first matching prefix is stripped. Bare input such as "1" matches no prefix
            // and still parses, while "2" yields null.
            if (normalized.StartsWith(prefix, StringComparison.Ordinal))
            {
                normalized = normalized[prefix.Length..];
                break;
            }
        }

        level = normalized.TrimStart('-', ' ', '_') is "1" ? Vt1 : null;
        return level is not null;
    }

    public static PdfVtConformance Parse(string text) =>
        TryParse(text, out var level)
            ? level
            : throw new FormatException($"'{text}' is not a supported PDF/VT part; use PDF/VT-1.");

    public static PdfVtConformance? Detect(PdfFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // The run is built only to read the XMP packet. If there is no XMP or no version entry,
        // the claim is null and no level matches.
        var claim = new ValidationRun(file, 100, includeRecommendations: false).Xmp?
            .Get("http://www.npes.org/pdfvt/ns/id/", "GTS_PDFVTVersion")?.Trim();
        return All.FirstOrDefault(l => string.Equals(l.VersionKey, claim, StringComparison.Ordinal));
    }

    /// <summary>
    /// <b>PDF/VT-1</b>: writes the given <paramref name="parts"/> into the file, then converts it to PDF/X-4 and checks the
    /// result against PDF/VT-1 as well.
    /// </summary>
    [LicensedFeature(LicensedFeature.PdfA)]
    public static PdfXConversionResult Convert(
        PdfFile file, IReadOnlyList<PdfVtPart> parts, PdfXConversionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(parts);
        return ConvertCore(file, parts, options, archiveMade: null);
    }

    internal static PdfXConversionResult ConvertCore(
        PdfFile file, IReadOnlyList<PdfVtPart> parts, PdfXConversionOptions? options, PdfAConformance? archiveMade)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(parts);
        // The licence is checked before PdfVtWriter.Apply changes the file, so a refused licence
        // leaves the file as it was.
        PdfX.RequireLicence(options?.AlsoCheck, archiveMade);
        options ??= PdfXConversionOptions.Default;
        var changes = PdfVtWriter.Apply(file, parts, Vt1, options.ModificationDate, options.Clock);
        var conversion = PdfX.ConvertCore(file, PdfX.X4, WithVt1(options), archiveMade);
        // The writer's changes are listed before the conversion's changes. Target, report and data
        // come from the PDF/X-4 conversion, which also checked VT-1.
        return new PdfXConversionResult(
            conversion.Target,
            [.. changes, .. conversion.Changes],
            conversion.Report,
            conversion.Data);
    }

    internal static PdfXConversionOptions WithVt1(PdfXConversionOptions options)
    {
        // The caller's AlsoCheck list is copied, never modified. Contains compares by name, so
        // VT-1 is added at most once.
        var also = new List<ConformanceStandard>(options.AlsoCheck ?? []);
        if (!also.Contains(Vt1))
            also.Add(Vt1);
        return options with { AlsoCheck = also };
    }

    [LicensedFeature(LicensedFeature.PdfA)]
    public static PdfXConversionResult Convert(
        ReadOnlyMemory<byte> pdf, IReadOnlyList<PdfVtPart> parts, PdfXConversionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(parts);
        // The licence is checked before the bytes are parsed. Convert checks it again through
        // ConvertCore.
        PdfX.RequireLicence(options?.AlsoCheck, archiveMade: null);
        using var file = PdfFile.Open(pdf);
        return Convert(file, parts, options);
    }
}

/// <summary>A PDF/VT conformance level — a <see cref="PdfXConformance">PDF/X</see> overlay for variable-data printing.</summary>
public sealed class PdfVtConformance : ConformanceStandard, IEquatable<PdfVtConformance>
{
    /// <summary>The PDF/X conformance this level overlays — the graphic-arts base it inherits its rules from.</summary>
    public PdfXConformance Base { get; } = PdfX.X4;

    internal PdfVtConformance(string name)
    {
        Name = name;
    }

    public override string Name { get; }

    /// <summary>The exact value carried in <c>GTS_PDFVTVersion</c>.</summary>
    public string VersionKey => Name;

    public static bool operator ==(PdfVtConformance? left, PdfVtConformance? right) => Equals(left, right);

    public static bool operator !=(PdfVtConformance? left, PdfVtConformance? right) => !Equals(left, right);

    /// <summary>
    /// Equality uses only the ordinal name, which matches GetHashCode, so two instances named
    /// "PDF/VT-1" are interchangeable.
    /// </summary>
    public bool Equals(PdfVtConformance? other) => other is not null &&
                                                   string.Equals(other.Name, Name, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as PdfVtConformance);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Name);

    /// <summary>
    /// Reporting Base here lets the validator list PDF/X-4 among the claimed standards whenever
    /// VT-1 is requested.
    /// </summary>
    internal override IReadOnlyList<ConformanceStandard> Includes => [Base];

    internal override void Check(ValidationRun run)
    {
        // MarkChecked keeps the PDF/X-4 rules from running a second time when the profile also
        // names PDF/X-4 directly.
        if (run.MarkChecked(Base.Name))
            Base.Check(run);
        PdfVtRules.Check(run, this);
    }
}

/// <summary>A PDF/VT part: <paramref name="PageCount"/> pages starting at the one-based <paramref name="FirstPage"/>.</summary>
public sealed record PdfVtPart(int FirstPage, int PageCount)
{
    /// <summary>Metadata recorded for the part.</summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();

    /// <summary>The one-based last page (inclusive).</summary>
    public int LastPage => FirstPage + PageCount - 1;
}
