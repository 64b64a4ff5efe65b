namespace Garrarix.Pdf.Tools;

/// <summary>
/// One step <see cref="PdfFile.OptimizeAsync"/> skipped, as listed in <see cref="PdfOptimizeResult.Skipped"/>,
/// and the reason.
/// </summary>
/// <param name="Step">The step skipped.</param>
/// <param name="Reason">Why the step was skipped.</param>
public sealed record PdfOptimizeSkippedStep(PdfOptimizeStep Step, string? Reason);
