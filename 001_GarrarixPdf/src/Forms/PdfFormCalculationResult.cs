using System.Collections.Generic;

namespace Garrarix.Pdf.Forms;

/// <summary>What running a form's calculations did to its values (ISO 32000-2 §12.7.5.5).</summary>
/// <param name="Calculated">The fields whose values the calculation order recalculated, by full name, in evaluation order.</param>
/// <param name="ScriptIssues">The scripts that did not run — each a field whose value is unchanged.</param>
public sealed record PdfFormCalculationResult(
    IReadOnlyList<string> Calculated,
    IReadOnlyList<PdfFieldScriptIssue> ScriptIssues);
