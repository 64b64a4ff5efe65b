using System.IO.Compression;
using System.Text.Json;
using Garrarix.Pdf;

namespace Garrarix.Pdf.Templates.Conversion;

/// <summary>
/// Conversion knobs. <see cref="RdlLayoutMode"/> chooses the translation strategy.
/// </summary>
public sealed class RdlConversionOptions
{
    /// <summary>How the output document lays out the report.</summary>
    public RdlLayoutMode Layout { get; init; }

    /// <summary>
    /// Sample representatives per repeat (default 2, bounded 1..20).
    /// </summary>
    public int SampleRecords { get => sampleRecords; init { ArgumentOutOfRangeException.ThrowIfLessThan(value, 1); ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 20); sampleRecords = value; } }
    /// <summary>
    /// This is the default when SampleRecords is not set. The field initializer bypasses the init
    /// range check, so this value must itself stay within 1..20.
    /// </summary>
    private readonly int sampleRecords = 2;

    /// <summary>
    /// The language of the output.
    /// </summary>
    public string? Language { get; init; }

    /// <summary>Subreport name (the RDL <c>ReportName</c>) to template.</summary>
    public IReadOnlyDictionary<string, string>? Subreports { get; init; }
}
