using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Conformance;

/// <summary>The outcome of a PDF/X conversion.</summary>
/// <remarks>
/// <see cref="Data"/> is returned rather than written: writing belongs with the caller.
/// </remarks>
public sealed class PdfXConversionResult
{
    /// <summary>
    /// Internal, so results are created only inside this assembly. Pass a non-null report, because
    /// IsConformant reads Report.IsValid on every access.
    /// </summary>
    internal PdfXConversionResult(
        PdfXConformance target,
        IReadOnlyList<string> changes,
        ValidationReport report,
        ReadOnlyMemory<byte> data)
    {
        Target = target;
        // Changes is stored as passed, so the caller building a result decides what list it
        // exposes.
        Changes = changes;
        Report = report;
        Data = data;
    }

    /// <summary>The standard the output was converted to comply with.</summary>
    public PdfXConformance Target { get; }

    /// <summary>
    /// What was changed to reach <see cref="Target"/>.
    /// </summary>
    public IReadOnlyList<string> Changes { get; }

    /// <summary>
    /// The validation of <see cref="Data"/> against <see cref="Target"/>.
    /// </summary>
    public ValidationReport Report { get; }

    /// <summary>Whether <see cref="Report"/> found no problems.</summary>
    public bool IsConformant => Report.IsValid;

    /// <summary>The conformant document's bytes.</summary>
    public ReadOnlyMemory<byte> Data { get; }
}
