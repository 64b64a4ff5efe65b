/*
 * Exposes the two PDF/UA parts as shared conformance values, parses their names, detects a
 * declared part, and converts a document toward one. Convert passes the open file to the converter
 * and serializes it with save options that force a full rewrite. It then reopens the written bytes
 * and validates them against the target. Depending on the options, it throws or returns the bytes
 * together with the change list and the report. The stream and memory overloads only open a file,
 * delegate to Convert, and dispose the file afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Conformance;

public static class PdfUa
{
    public static PdfUaConformance Ua1 { get; } = new(1);
    public static PdfUaConformance Ua2 { get; } = new(2);
    public static IReadOnlyList<PdfUaConformance> All { get; } = [Ua1, Ua2];
    /// <summary>
    /// Matching ignores case and surrounding whitespace, strips at most one leading prefix, then
    /// strips separators; e.g. " PDF/UA-2 " becomes "pdf/ua-2", then "-2", then "2", giving Ua2,
    /// while "ua_1" gives Ua1 and "3" returns false with level null.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out PdfUaConformance? level)
    {
        level = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.Trim().ToLowerInvariant();
        foreach (var prefix in (ReadOnlySpan<string>)["pdf/ua", "pdf-ua", "pdfua", "ua"])
        {
            if (!normalized.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            // The break means only the first matching prefix is removed, so "uaua1" leaves "ua1"
            // and fails.
            normalized = normalized[prefix.Length..];
            break;
        }

        normalized = normalized.TrimStart('-', ' ', '_');

        level = normalized switch
        {
            "1" => Ua1,
            "2" => Ua2,
            _ => null,
        };

        return level is not null;
    }

    /// <summary>
    /// The exception message echoes the raw input, including an empty one for null.
    /// </summary>
    public static PdfUaConformance Parse(string? text)
        => TryParse(text, out var level)
            ? level
        : throw new FormatException($"'{text}' is not a PDF/UA part; use PDF/UA-1 or PDF/UA-2.");

    /// <summary>
    /// Reads the part field from the XMP metadata and compares it by ordinal string match to "1" or
    /// "2". It returns null when there is no XMP, no part field, or any other value.
    /// </summary>
    public static PdfUaConformance? Detect(PdfFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        var part = new ValidationRun(file, 100, false)
            .Xmp?
            .Get("http://www.aiim.org/pdfua/ns/id/", "part")?
            .Trim();

        return All.FirstOrDefault(level => level.Part.ToString(System.Globalization.CultureInfo.InvariantCulture) == part);
    }

    public static PdfSaveOptions GetSaveOptions(PdfUaConformance level, PdfSaveOptions? baseOptions = null)
    {
        ArgumentNullException.ThrowIfNull(level);

        // A base request is kept only when it is higher, so the part's version acts as a floor.
        // With UA-1 (1.7) and a requested 2.0 the result is 2.0; with no request it is the part's
        // version.
        var options = baseOptions ?? PdfSaveOptions.Default;
        var version = options.Version is { } requested && requested > level.Version
            ? requested
            : level.Version;
        // The with expression builds a new options record, so the caller's base options stay
        // untouched.
        return options with
        {
            Incremental = false,
            Version = version,
        };
    }

    public static PdfUaConversionResult Convert(PdfFile file, PdfUaConformance target, PdfUaConversionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(target);
        options ??= PdfUaConversionOptions.Default;

        // The report is taken from a reparsed copy of the serialized bytes, so it describes what
        // was actually written rather than the in-memory file.
        var changes = PdfUaConverter.Apply(file, target, options);
        var data = file.ToArray(GetSaveOptions(target, options.SaveOptions));
        ValidationReport report;
        using (var verified = PdfFile.Open(data))
        {
            report = PdfValidator.Validate(verified, target);
        }

        // Any other OnUnfixable setting returns the result even when invalid, with IsConformant
        // false.
        if (!report.IsValid && options.OnUnfixable == Unfixable.Throw)
        {
            throw new PdfConformanceException(report);
        }

        return new PdfUaConversionResult(target, changes, report, data);
    }

    public static PdfUaConversionResult Convert(ReadOnlyMemory<byte> pdf, PdfUaConformance target, PdfUaConversionOptions? options = null)
    {
        // The file is disposed after conversion; the result carries its own byte data.
        using var file = PdfFile.Open(pdf);
        return Convert(file, target, options);
    }

    public static async Task<PdfUaConversionResult> ConvertAsync(Stream input, PdfUaConformance target, PdfUaConversionOptions? options = null, System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(target);
        using var file = await PdfFile.OpenAsync(input, cancellationToken: cancellationToken).ConfigureAwait(false);
        return Convert(file, target, options);
    }
}

/// <summary>
/// Instances are created only inside the assembly and compare equal by Part alone, so the hash code
/// is simply Part.
/// </summary>
public sealed class PdfUaConformance : ConformanceStandard, IEquatable<PdfUaConformance>
{
    internal PdfUaConformance(int part)
    {
        Part = part;
        Name = $"PDF/UA-{part}";
    }
    public int Part { get; }
    public override string Name { get; }
    /// <summary>
    /// Part 2 maps to PDF 2.0; any other part maps to PDF 1.7.
    /// </summary>
    public PdfVersion Version => Part == 2 ? PdfVersion.Pdf20 : PdfVersion.Pdf17;

    public string? Revision => Part == 2 ? "2024" : null;

    public static bool operator ==(PdfUaConformance? left, PdfUaConformance? right)
        => Equals(left, right);

    public static bool operator !=(PdfUaConformance? left, PdfUaConformance? right)
        => !Equals(left, right);

    public bool Equals(PdfUaConformance? other)
        => other is not null && other.Part == Part;

    public override bool Equals(object? obj)
        => Equals(obj as PdfUaConformance);

    public override int GetHashCode()
        => Part;

    /// <summary>
    /// Returns the first text only for part 1 and the second for every other part.
    /// </summary>
    internal string Clause(string part1, string part2) => Part == 1 ? part1 : part2;

    internal override void Check(ValidationRun run)
        => PdfUaRules.Check(run, this);
}
/// <summary>
/// Default is one shared instance whose properties all keep their default values.
/// </summary>
public sealed record PdfUaConversionOptions
{
    public Unfixable OnUnfixable { get; init; }
    public Func<PdfFontRequest, Fonts.OpenTypeFont>? FontResolver { get; init; }
    public IReadOnlyDictionary<string, Fonts.OpenTypeFont>? FontReplacements { get; init; }
    public bool IgnoreFontEmbeddingRestrictions { get; init; }
    public string? Language { get; init; }
    public string? Title { get; init; }
    public PdfSaveOptions? SaveOptions { get; init; }
    public static PdfUaConversionOptions Default { get; } = new();
}
public sealed class PdfUaConversionResult
{
    internal PdfUaConversionResult(PdfUaConformance target, IReadOnlyList<string> changes, ValidationReport report, ReadOnlyMemory<byte> data)
    {
        Target = target; Changes = changes; Report = report; Data = data;
    }
    public PdfUaConformance Target { get; }
    public IReadOnlyList<string> Changes { get; }
    public ValidationReport Report { get; }
    public bool IsConformant => Report.IsValid;
    public ReadOnlyMemory<byte> Data { get; }
}
