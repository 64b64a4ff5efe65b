using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Conformance;

// Making a PDF/X file, and asking whether one already is one.
public static class PdfX {
    // PDF/X-4, on PDF 1.6.
    public static PdfXConformance X4 { get; } = new("PDF/X-4", PdfVersion.Pdf16);

    // Every PDF/X part, in a fixed order (independent of the host).
    public static IReadOnlyList<PdfXConformance> All { get; } = [X4];

    // Reads a part name written the way an XMP packet or a manifest writes it:
    // 'PDF/X-4', and the 'PDF-X-4', 'PDFX-4' and 'X-4' spellings beside it,
    // whichever case they come in. Only PDF/X-4 is supported.
    public static bool TryParse(string? text, [NotNullWhen(true)] out PdfXConformance? level) {
        level = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Trimming and lowercasing make the spellings match whatever case or outer spaces they
        // come in.
        var normalized = text.Trim().ToLowerInvariant();
        // Only the first matching prefix is stripped, and a bare "4" with no prefix is also
        // accepted.
        foreach (var prefix in new[] { "pdf/x", "pdf-x", "pdfx", "x" })
            if (normalized.StartsWith(prefix, System.StringComparison.Ordinal)) {
                normalized = normalized[prefix.Length..];
                break;
            }
        // "PDF/X-4" becomes "-4" after the prefix, and then "4".
        normalized = normalized.TrimStart('-', ' ', '_');

        // Any other remainder, such as "4a" or "3", is rejected.
        level = normalized is "4" ? X4 : null;
        return level is not null;
    }

    // Reads a part name, throwing where it is not one (see TryParse).
    public static PdfXConformance Parse(string text)
        => TryParse(text, out var level) ? level
            : throw new System.FormatException($"'{text}' is not a supported PDF/X part; use PDF/X-4.");

    // Works out the PDF/X part a file conforms to: its own XMP packet first,
    // then the document information dictionary. Null where the file claims no
    // PDF/X part.
    public static PdfXConformance? Detect(PdfFile file) {
        System.ArgumentNullException.ThrowIfNull(file);

        var run = new ValidationRun(file, 100, false);
        var xmp = run.Xmp;

        // The packet's claim wins, and the information dictionary is read only when there is no
        // packet or no claim in it.
        var claim = xmp?.Get("http://www.npes.org/pdfx/ns/id/", "GTS_PDFXVersion")
            ?? ((ValidationRun.SafeResolve(file.Trailer[Cos.Info]) as PdfDictionary)?.Get(Cos.GtsPdfxVersion) as PdfString)?.ToText();
        // The claim is trimmed but compared by case and ordinal, so "pdf/x-4" in a file is not
        // detected. A missing claim matches nothing and gives null.
        return All.FirstOrDefault(level => string.Equals(level.VersionKey, claim?.Trim(), System.StringComparison.Ordinal));
    }

    // How a file saved as PDF/X ships: a full save, not an incremental one,
    // written at the part's PDF version.
    public static PdfSaveOptions GetSaveOptions(PdfXConformance level, PdfSaveOptions? baseOptions = null) {
        System.ArgumentNullException.ThrowIfNull(level);
        // Every other base option is kept as given, and only these two are overridden.
        return (baseOptions ?? PdfSaveOptions.Default) with {
            Incremental = false,
            Version = level.Version,
        };
    }

    // Makes a loaded file conform to a PDF/X part. The caller saves through
    // GetSaveOptions and writes the file wherever it likes.
    //
    // Where AlsoCheck names a PDF/A part, the PDF/A licence is required.
    [LicensedFeature(LicensedFeature.PdfA)]
    public static PdfXConversionResult Convert(PdfFile file, PdfXConformance target, PdfXConversionOptions? options = null) {
        // With no running PDF/A conversion, any PDF/A part in AlsoCheck asks for the licence here,
        // before the file is touched.
        RequireLicence(options?.AlsoCheck);
        return ConvertCore(file, target, options, null);
    }

    // `archiveMade`, where the PDF/A conversion is running, is where its own
    // licence check has put its standard: a PDF/A target states the same
    // standard over again and must not be asked for twice.
    internal static PdfXConversionResult ConvertCore(
        PdfFile file,
        PdfXConformance target,
        PdfXConversionOptions? options,
        PdfAConformance? archiveMade) {
        System.ArgumentNullException.ThrowIfNull(file);
        System.ArgumentNullException.ThrowIfNull(target);
        options ??= PdfXConversionOptions.Default;

        // The profile is built before the licence check and before Apply, so a null or clashing
        // AlsoCheck entry throws while the file is still unchanged.
        var profile = OwnFileProfile(target, options);
        RequireLicence(options.AlsoCheck, archiveMade);

        // The work runs the same pipeline any consumer does: apply, save to
        // the bytes the file would ship as, validate those. The report is not
        // a remembered summary of the changes but the file itself being
        // checked.
        var actions = PdfXConverter.Apply(file, target, options);

        var savedFile = file.ToArray(GetSaveOptions(target, options.SaveOptions));
        ValidationReport report;
        // The reopened copy is disposed after validation, and only its bytes go into the result.
        using (var saved = PdfFile.Open(savedFile))
            report = PdfValidator.Run(saved, profile);

        // Under any other setting a file that fails still comes back, carrying the failing report.
        if (!report.IsValid && options.OnUnfixable == Unfixable.Throw)
            throw new PdfConformanceException(report);
        return new PdfXConversionResult(target, actions, report, savedFile);
    }

    // Converts an in-memory file.
    [LicensedFeature(LicensedFeature.PdfA)]
    public static PdfXConversionResult Convert(System.ReadOnlyMemory<byte> pdf, PdfXConformance target, PdfXConversionOptions? options = null) {
        RequireLicence(options?.AlsoCheck);
        return ConvertCore(pdf, target, options, null);
    }

    internal static PdfXConversionResult ConvertCore(
        System.ReadOnlyMemory<byte> pdf,
        PdfXConformance target,
        PdfXConversionOptions? options,
        PdfAConformance? archiveMade) {
        // The parsed file lives only for this call, and the result keeps the saved bytes.
        using var file = PdfFile.Open(pdf);
        return ConvertCore(file, target, options, archiveMade);
    }

    // Converts a stream: parse, convert, return the shippable bytes.
    [LicensedFeature(LicensedFeature.PdfA)]
    public static async Task<PdfXConversionResult> ConvertAsync(
        Stream input,
        PdfXConformance target,
        PdfXConversionOptions? options = null,
        CancellationToken cancellationToken = default) {
        System.ArgumentNullException.ThrowIfNull(input);
        System.ArgumentNullException.ThrowIfNull(target);
        RequireLicence(options?.AlsoCheck);

        // The token covers only the parse. The conversion after it runs synchronously and cannot
        // be cancelled.
        using var file = await PdfFile.OpenAsync(input, cancellationToken: cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        return ConvertCore(file, target, options, null);
    }

    // A PDF/A part among the checked standards asks for the PDF/A licence,
    // unless it is the part the running PDF/A conversion has already asked for.
    internal static void RequireLicence(IEnumerable<ConformanceStandard>? standards, PdfAConformance? archiveMade = null) {
        foreach (var standard in standards ?? System.Array.Empty<ConformanceStandard>())
            if (standard is PdfAConformance archive && !archive.Equals(archiveMade)) {
                License.Require(LicensedFeature.PdfA);
                return;
            }
    }

    // The profile a PDF/X conversion is checked against: the part being made,
    // the standards the caller checks besides it, and the custom rules.
    internal static ValidationProfile OwnFileProfile(PdfXConformance target, PdfXConversionOptions options) {
        var standards = new List<ConformanceStandard> { target };
        foreach (var extra in options.AlsoCheck ?? System.Array.Empty<ConformanceStandard>()) {
            System.ArgumentNullException.ThrowIfNull(extra, nameof(options));
            // Naming the target itself is allowed and is dropped as a duplicate below.
            if (extra is PdfXConformance otherPart && !otherPart.Equals(target))
                throw new System.ArgumentException(
                    $"AlsoCheck cannot name another PDF/X part ({otherPart.Name}): the file is checked against {target.Name}, the part it is made for.",
                    nameof(options));
            // Duplicates are dropped and the order of first appearance is kept, with the target
            // always first.
            if (!standards.Contains(extra)) standards.Add(extra);
        }
        // Null rules are rejected here, so the validator never meets one.
        foreach (var rule in options.CustomRules ?? System.Array.Empty<IConformanceRule>())
            System.ArgumentNullException.ThrowIfNull(rule, nameof(options));
        return new ValidationProfile { Standards = standards, Custom = options.CustomRules ?? System.Array.Empty<IConformanceRule>() };
    }
}

// A PDF/X part: the check that says what the file asks of its structure,
// resources and content (what PdfValidator.Validate stops at), and what the
// document information dictionary and packet must claim or drop.
public sealed class PdfXConformance : ConformanceStandard, System.IEquatable<PdfXConformance> {
    /// <summary>
    /// The constructor is internal, so only parts defined in this library exist.
    /// </summary>
    internal PdfXConformance(string name, PdfVersion version) {
        Name = name;
        Version = version;
    }

    public override string Name { get; }

    // Names the part in what it writes into the descriptive schemas: GTS_PDFXVersion.
    public string VersionKey => Name;

    // The version of the file the part conforms to.
    public PdfVersion Version { get; }

    public override bool Equals(object? obj) => Equals(obj as PdfXConformance);
    /// <summary>
    /// Equality is by name alone, compared ordinally, and Version takes no part in it.
    /// </summary>
    public bool Equals(PdfXConformance? other) => other is not null && string.Equals(other.Name, Name, System.StringComparison.Ordinal);
    public override int GetHashCode() => System.StringComparer.Ordinal.GetHashCode(Name);
    /// <summary>
    /// The static object.Equals handles nulls before calling the override, so two nulls are equal
    /// and one null is not.
    /// </summary>
    public static bool operator ==(PdfXConformance? left, PdfXConformance? right) => Equals(left, right);
    public static bool operator !=(PdfXConformance? left, PdfXConformance? right) => !Equals(left, right);

    internal override void Check(ValidationRun run) => PdfXRules.Check(run, this);
}
