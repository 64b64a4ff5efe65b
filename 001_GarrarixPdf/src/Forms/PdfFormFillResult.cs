namespace Garrarix.Pdf.Forms;

/// <summary>What happened to each exchanged value.</summary>
public sealed class PdfFormFillResult
{
    internal PdfFormFillResult(IReadOnlyList<string> applied, IReadOnlyList<string> unmatched)
    {
        // The lists are kept as passed, not copied. Apply builds new lists on each call, so no two
        // results share them.
        Applied = applied;
        Unmatched = unmatched;
    }

    /// <summary>The fields that received a value.</summary>
    public IReadOnlyList<string> Applied { get; }

    /// <summary>
    /// The exchanged names that matched no fillable field.
    /// </summary>
    public IReadOnlyList<string> Unmatched { get; }

    /// <summary>
    /// Whether the form's calculations ran.
    /// </summary>
    /// <remarks><c>false</c> leaves every value as it was supplied.</remarks>
    public bool Calculated { get; init; }

    /// <summary>
    /// Scripts the engine refused or that threw, in document order.
    /// </summary>
    /// <remarks>Reported rather than raised, so one failing script does not stop the others.</remarks>
    public IReadOnlyList<Exception> ScriptIssues { get; init; } = [];
}
