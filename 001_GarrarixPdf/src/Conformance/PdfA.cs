namespace Garrarix.Pdf.Conformance;

using System.Diagnostics.CodeAnalysis;

using Garrarix.Pdf;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

/// <summary>
/// PDF/A, both ways.
///
/// Making a document conformant: <c>FromImages</c>, <c>FromImageFilesAsync</c>
/// and <c>FromText</c> build a document, tagged where the level requires it,
/// and convert it. <c>Save</c> writes a built document at a level (a mismatch
/// with a declared <c>PdfConformanceTarget</c> is an error) and reads it back;
/// <c>ConvertAsync</c> and <c>Convert</c> bring an existing file to a level.
///
/// What cannot be made conformant is reported in the result, or fails the
/// conversion when the options say so.
/// </summary>
public static class PdfA
{
    /// <summary>Builds a conformant document from images, one page a frame.</summary>
    public static PdfAConversionResult FromImages(
        IEnumerable<ReadOnlyMemory<byte>> images,
        PdfAConformance target,
        PdfImageToPdfOptions? options = null,
        PdfAConversionOptions? conversion = null)
    {
        // Only the images are checked here. Tag checks the target before anything is built.
        ArgumentNullException.ThrowIfNull(images);
        using PdfDocument document = PdfConvert.FromImages(images, Tag(options, target));
        // Built documents default to throwing when the result still fails, so with these defaults
        // a caller gets either a conformant file or an exception.
        return Convert(document.ToArray(), target, conversion ?? CreateDefaults);
    }

    /// <summary>Builds a conformant document from image files, one page a frame.</summary>
    public static async Task<PdfAConversionResult> FromImageFilesAsync(
        IEnumerable<string> paths,
        PdfAConformance target,
        PdfImageToPdfOptions? options = null,
        PdfAConversionOptions? conversion = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        using PdfDocument document = await PdfConvert.FromImageFilesAsync(paths, Tag(options, target), cancellationToken)
            .ConfigureAwait(false);
        return Convert(document.ToArray(), target, conversion ?? CreateDefaults);
    }

    /// <summary>Builds a PDF/A file from plain text with an embedded font.</summary>
    /// <exception cref="ArgumentException">Neither options nor the conversion hold a font to embed.</exception>
    public static PdfAConversionResult FromText(
        string text,
        PdfAConformance target,
        PdfTextToPdfOptions? options = null,
        PdfAConversionOptions? conversion = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(target);
        // This must come before the font check, which reads the conversion's resolver and
        // replacements.
        conversion ??= CreateDefaults;

        // a font given on the conversion embeds as well as one given on the
        // text's own options
        if (options?.EmbeddedFont == null
            && conversion.FontResolver == null
            && (conversion.FontReplacements?.Count ?? 0) <= 0)
        {
            // This is thrown before any document is built. A replacement map with at least one
            // entry also counts as a font source.
            throw new ArgumentException(
                "PDF/A needs an embedded font: set PdfTextToPdfOptions.EmbeddedFont, or a FontResolver in the conversion options.", nameof(options));
        }

        // a level that requires tagging gets a tagged document
        if (target.RequiresTagging)
        {
            // 'with' copies the caller's options, so their instance is untouched. A caller's
            // Tagged of false is overridden.
            options = (options ?? new PdfTextToPdfOptions()) with { Tagged = true };
        }

        using PdfDocument document = PdfConvert.FromText(text, options);
        return Convert(document.ToArray(), target, conversion);
    }

    /// <summary>
    /// When the level needs no tagging, the caller's options are returned as they are, possibly
    /// null.
    /// </summary>
    private static PdfImageToPdfOptions? Tag(PdfImageToPdfOptions? options, PdfAConformance target)
    {
        ArgumentNullException.ThrowIfNull(target);
        return target.RequiresTagging
            ? (options ?? new PdfImageToPdfOptions()) with { Tagged = true }
            : options;
    }

    /// <summary>Reads a level the way a tool name spells it: <c>pdfa-2b</c>, <c>PDF/A-3u</c>, <c>a1a</c>.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out PdfAConformance? level)
    {
        level = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Lower-casing lets 'PDF/A-3U' and 'pdfa-3u' reach the same key.
        string key = text.Trim().ToLowerInvariant();
        // 'pdf/a' is tried before 'pdfa', and only the first matching prefix is removed.
        foreach (string prefix in new[] { "pdf/a", "pdf-a", "pdfa" })
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
            {
                key = key[prefix.Length..];
                break;
            }
        }
        // For example, 'PDF/A-2b' leaves '-2b' here and '2b' after trimming.
        key = key.TrimStart('-', ' ', '_');
        // A leading 'a' is dropped only before a digit. 'a1a' becomes '1a', while 'ab' is kept and
        // then matches nothing.
        if (key.Length > 1 && key[0] == 'a' && char.IsAsciiDigit(key[1]))
        {
            key = key[1..];
        }
        // A level without a letter formats as its part alone, so '4' matches A4 and '4e' matches
        // A4e.
        level = All.FirstOrDefault(l => key == $"{l.Part}{l.Level}");
        return level is not null;
    }

    /// <summary>Reads a level, throwing when the text is not one.</summary>
    /// <exception cref="System.FormatException">The text names no PDF/A level.</exception>
    public static PdfAConformance Parse(string text)
    {
        if (!TryParse(text, out PdfAConformance? level))
        {
            throw new System.FormatException($"'{text}' is not a PDF/A level; use a name such as PDF/A-2b.");
        }
        return level;
    }

    /// <summary>
    /// Reads the level a file declares in its own metadata.
    ///
    /// The declaration is what the file says it is; validating it is the
    /// validator's business.
    /// </summary>
    public static PdfAConformance? Detect(PdfFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Only the XMP packet is read here. Nothing is validated.
        XmpPacket? xmp = new ValidationRun(file, 100, false).Xmp;
        string? part = xmp?.Get("http://www.aiim.org/pdfa/ns/id/", "part")?.Trim();
        // Lower-casing lets a declared 'B' match level 'b'.
        string? conformance = xmp?.Get("http://www.aiim.org/pdfa/ns/id/", "conformance")?.Trim().ToLowerInvariant();
        // A missing or empty conformance matches only a level with no letter, and a file without
        // XMP or without a part gives null. Part "2" with conformance "B" gives A2b.
        return All.FirstOrDefault(l =>
            l.Part.ToString(System.Globalization.CultureInfo.InvariantCulture) == part
            && (l.Level is char c ? c.ToString() : null) == (string.IsNullOrEmpty(conformance) ? null : conformance));
    }

    /// <summary>
    /// The write options that produce a file the level can be written in.
    ///
    /// <c>Incremental</c> is forced off and the version is the level's. A
    /// level-1 file also gets a cross-reference table and no object streams.
    /// </summary>
    public static PdfSaveOptions GetSaveOptions(PdfAConformance level, PdfSaveOptions? baseOptions = null)
    {
        ArgumentNullException.ThrowIfNull(level);
        // 'with' copies the base options. An incremental save is turned off even when the base
        // asks for one.
        PdfSaveOptions result = (baseOptions ?? PdfSaveOptions.Default) with
        {
            Incremental = false,
            Version = level.Version,
        };
        // Part 1 also requires a cross-reference table and no object streams.
        return level.Part == 1
            ? result with { XrefFormat = PdfXrefFormat.Table, ObjectStreams = PdfObjectStreamMode.Disable }
            : result;
    }

    /// <summary>
    /// Makes an opened file conform to the level.
    ///
    /// The fixes are applied, the file is saved with
    /// <see cref="GetSaveOptions"/>, and the saved file is checked against the
    /// level. The result carries the bytes, the fixes and the report; when the
    /// options say so, a file that still fails throws.
    /// </summary>
    public static PdfAConversionResult Convert(
        PdfFile file,
        PdfAConformance target,
        PdfAConversionOptions? options = null)
        => ConvertCore(file, target, options);

    internal static PdfAConversionResult ConvertCore(
        ReadOnlyMemory<byte> pdf,
        PdfAConformance target,
        PdfAConversionOptions? options)
    {
        using PdfFile file = PdfFile.Open(pdf, null);
        return ConvertCore(file, target, options);
    }

    internal static PdfAConversionResult ConvertCore(
        PdfFile file,
        PdfAConformance target,
        PdfAConversionOptions? options)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(target);
        // The feature check comes before any option is read, so an unavailable feature fails
        // first.
        if (!PdfAConversionFeature.IsSupported)
        {
            throw PdfAConversionFeature.Unavailable();
        }
        options ??= PdfAConversionOptions.Default;
        PdfAConverter.CheckOptions(options);
        // The profile is built, and AlsoCheck and CustomRules are checked, before Apply runs, so a
        // bad option throws before any fix is made to the file.
        ValidationProfile own = OwnFileProfile(target, options.AlsoCheck, options.CustomRules, nameof(options));

        List<string> fixes = PdfAConverter.Apply(file, target, options);
        // The file is written with the level's save options before it is checked.
        byte[] data = file.ToArray(GetSaveOptions(target, options.SaveOptions));
        ValidationReport report;
        // The check runs on the written bytes reopened, so it sees what was actually saved.
        using (PdfFile result = PdfFile.Open(data))
        {
            report = PdfValidator.Run(result, own);
        }
        // With any other OnUnfixable value, a failing report is returned along with the bytes.
        if (!report.IsValid && options.OnUnfixable == Unfixable.Throw)
        {
            throw new PdfConformanceException(report);
        }
        return new PdfAConversionResult(target, fixes, report, data);
    }

    /// <summary>Makes a file conform (see <see cref="Convert(PdfFile, PdfAConformance, PdfAConversionOptions?)"/>).</summary>
    public static PdfAConversionResult Convert(
        ReadOnlyMemory<byte> pdf,
        PdfAConformance target,
        PdfAConversionOptions? options = null)
    {
        // Checking here makes an unavailable feature fail before the bytes are parsed.
        if (!PdfAConversionFeature.IsSupported)
        {
            throw PdfAConversionFeature.Unavailable();
        }
        using PdfFile file = PdfFile.Open(pdf);
        return Convert(file, target, options);
    }

    /// <summary>Reads a file from a stream and makes it conform (caller owns the stream).</summary>
    public static async Task<PdfAConversionResult> ConvertAsync(
        Stream input,
        PdfAConformance target,
        PdfAConversionOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(target);
        if (!PdfAConversionFeature.IsSupported)
        {
            throw PdfAConversionFeature.Unavailable();
        }
        using PdfFile file = await PdfFile.OpenAsync(input, null, cancellationToken).ConfigureAwait(false);
        return Convert(file, target, options);
    }

    /// <summary>Reads a file from a stream and makes it conform, naming only the response
    /// to a fix that cannot be made.</summary>
    public static Task<PdfAConversionResult> ConvertAsync(
        Stream input,
        PdfAConformance target,
        Unfixable onUnfixable,
        CancellationToken cancellationToken = default)
        => ConvertAsync(input, target, new PdfAConversionOptions { OnUnfixable = onUnfixable }, cancellationToken);

    /// <summary>Saves a built document at a level and checks the saved file against it.</summary>
    /// <exception cref="ArgumentException">The document is built for another level.</exception>
    public static PdfASaveResult Save(
        PdfDocument document,
        PdfAConformance level,
        PdfASaveOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(level);
        options ??= PdfASaveOptions.Default;

        // Only the first declared PDF/A target is compared. A document that declares none can be
        // saved at any level.
        PdfAConformance? declared = PdfConformanceTarget.GetConformanceTarget(document)
            .OfType<PdfAConformance>()
            .FirstOrDefault();
        if (declared is not null && !declared.Equals(level))
        {
            throw new ArgumentException(
                $"The document is built for {declared.Name} (SetConformanceTarget), not for {level.Name}.", nameof(level));
        }
        // Option errors surface before the license check and before writing.
        ValidationProfile profile = OwnFileProfile(level, options.AlsoCheck, options.CustomRules, nameof(options));
        // A document built in memory is saved without the PdfA license check.
        if (!document.IsBuiltInMemory)
        {
            License.Require(LicensedFeature.PdfA);
        }
        byte[] data = document.ToArray(new PdfDocumentSaveOptions { File = GetSaveOptions(level, options.SaveOptions) });
        // A failing check does not throw here. The result's IsConformant reports it.
        return Check(level, profile, data);
    }

    internal static ValidationProfile OwnFileProfile(
        PdfAConformance level,
        IReadOnlyList<ConformanceStandard>? alsoCheck,
        IReadOnlyList<IConformanceRule>? rules,
        string parameter)
    {
        // The level itself is always the first standard.
        List<ConformanceStandard> standards = new() { level };
        foreach (ConformanceStandard standard in alsoCheck ?? Array.Empty<ConformanceStandard>())
        {
            // A null entry throws under the caller's parameter name.
            ArgumentNullException.ThrowIfNull(standard, parameter);
            if (standard is PdfAConformance other)
            {
                // Even the target level itself is rejected, not only another level.
                throw new ArgumentException(
                    $"AlsoCheck cannot name a PDF/A level ({other.Name}): the file is checked against {level.Name}, the level it is made for.", parameter);
            }
            // A standard named twice is checked once.
            if (!standards.Contains(standard))
            {
                standards.Add(standard);
            }
        }
        foreach (IConformanceRule rule in rules ?? Array.Empty<IConformanceRule>())
        {
            // Rules are only checked for null, and the list is kept as given.
            ArgumentNullException.ThrowIfNull(rule, parameter);
        }
        return new ValidationProfile { Standards = standards, Custom = rules ?? Array.Empty<IConformanceRule>() };
    }

    private static PdfASaveResult Check(PdfAConformance level, ValidationProfile profile, byte[] data)
    {
        using PdfFile file = PdfFile.Open(data, null);
        return new PdfASaveResult(level, PdfValidator.Run(file, profile), data);
    }

    /// <summary>
    /// OnUnfixable is set to Throw, and every other setting keeps its default.
    /// </summary>
    private static readonly PdfAConversionOptions CreateDefaults = PdfAConversionOptions.Default
        with { OnUnfixable = Unfixable.Throw };

    /// <summary>PDF/A-1a.</summary>
    public static PdfAConformance A1a { get; } = new(1, 'a');

    /// <summary>PDF/A-1b.</summary>
    public static PdfAConformance A1b { get; } = new(1, 'b');

    /// <summary>PDF/A-2a.</summary>
    public static PdfAConformance A2a { get; } = new(2, 'a');

    /// <summary>PDF/A-2b.</summary>
    public static PdfAConformance A2b { get; } = new(2, 'b');

    /// <summary>PDF/A-2u.</summary>
    public static PdfAConformance A2u { get; } = new(2, 'u');

    /// <summary>PDF/A-3a.</summary>
    public static PdfAConformance A3a { get; } = new(3, 'a');

    /// <summary>PDF/A-3b.</summary>
    public static PdfAConformance A3b { get; } = new(3, 'b');

    /// <summary>PDF/A-3u.</summary>
    public static PdfAConformance A3u { get; } = new(3, 'u');

    /// <summary>PDF/A-4.</summary>
    public static PdfAConformance A4 { get; } = new(4, null);

    /// <summary>PDF/A-4e.</summary>
    public static PdfAConformance A4e { get; } = new(4, 'e');

    /// <summary>PDF/A-4f.</summary>
    public static PdfAConformance A4f { get; } = new(4, 'f');

    /// <summary>Every level, in order.</summary>
    public static IReadOnlyList<PdfAConformance> All { get; } = Array.AsReadOnly(new[]
    {
        A1a, A1b, A2a, A2b, A2u, A3a, A3b, A3u, A4, A4e, A4f,
    });
}

/// <summary>The ways to save a document already built for a level.</summary>
public sealed record PdfASaveOptions
{
    /// <summary>The defaults: the default write options, and only the level's own checks.</summary>
    public static PdfASaveOptions Default { get; } = new();

    /// <summary>The write options to start from, or null for the defaults; the level's own requirements are applied over them.</summary>
    public PdfSaveOptions? SaveOptions { get; init; }

    /// <summary>
    /// Extra standards to check the saved file against besides the level
    /// itself. A PDF/A level cannot be named here.
    /// </summary>
    public IReadOnlyList<ConformanceStandard> AlsoCheck { get; init; } = Array.Empty<ConformanceStandard>();

    /// <summary>Your own checks, which the saved file must satisfy as well (see <see cref="IConformanceRule"/>).</summary>
    public IReadOnlyList<IConformanceRule> CustomRules { get; init; } = Array.Empty<IConformanceRule>();
}

/// <summary>What a save wrote and what the check found on it.</summary>
public sealed class PdfASaveResult
{
    internal PdfASaveResult(PdfAConformance level, ValidationReport report, ReadOnlyMemory<byte> data)
    {
        Level = level;
        Report = report;
        Data = data;
    }

    /// <summary>
    /// The level the document was saved at. Saving a file that does not meet
    /// it is not an error; <see cref="IsConformant"/> is what the check found.
    /// </summary>
    public PdfAConformance Level { get; }

    /// <summary>Everything the saved file was checked against.</summary>
    public ValidationReport Report { get; }

    /// <summary>Whether the saved file met the level.</summary>
    public bool IsConformant => Report.IsValid;

    /// <summary>The saved file's bytes.</summary>
    public ReadOnlyMemory<byte> Data { get; }
}
