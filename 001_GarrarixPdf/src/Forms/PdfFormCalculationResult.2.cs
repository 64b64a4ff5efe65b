using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Forms;

/// <summary>The outcome of running the form's calculations.</summary>
public sealed class PdfFormCalculationResult
{
    /// <summary>Whether the form's calculations ran.</summary>
    /// <remarks><c>false</c> leaves every value as it was supplied.</remarks>
    public bool Calculated { get; init; }

    /// <summary>Scripts the engine refused or that threw, in document order.</summary>
    /// <remarks>Reported rather than raised, so one failing script does not stop the others.</remarks>
    public IReadOnlyList<Exception> ScriptIssues { get; init; } = [];
}
