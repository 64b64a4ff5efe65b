using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Conformance;

/// <summary>The outcome of a conversion to PDF/A: the archival document and what was done to it.</summary>
/// <remarks>Conversion and the check are one step here rather than two, because the conversion is where
/// validation is done: repairing a named defect, refusing a document no repair can make conformant, and
/// checking the result, all by the same rules against one set of answers.</remarks>
public sealed class PdfAConversionResult
{
    /// <summary>
    /// Only the conversion builds a result. The arguments are kept as given, and IsConformant reads
    /// Report on each call, so it always agrees with the report it comes with.
    /// </summary>
    internal PdfAConversionResult(
        PdfAConformance target,
        IReadOnlyList<string> changes,
        ValidationReport report,
        ReadOnlyMemory<byte> data)
    {
        Target = target;
        Changes = changes;
        Report = report;
        Data = data;
    }

    /// <summary>The standard the conversion targeted.</summary>
    public PdfAConformance Target { get; }

    /// <summary>What was done to reach the target, one sentence per change.</summary>
    public IReadOnlyList<string> Changes { get; }

    /// <summary>The report of checking the converted document.</summary>
    public ValidationReport Report { get; }

    /// <summary>True when the report finds the converted document valid.</summary>
    public bool IsConformant => Report.IsValid;

    /// <summary>The converted document's bytes.</summary>
    public ReadOnlyMemory<byte> Data { get; }
}
