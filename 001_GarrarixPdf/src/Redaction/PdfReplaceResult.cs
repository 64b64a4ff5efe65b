namespace Garrarix.Pdf.Redaction;

/// <summary>Report returned by <see cref="PdfReplacer"/>.</summary>
public sealed class PdfReplaceResult
{
    /// <summary>
    /// Internal, so only this assembly builds results. The list is stored as passed, not copied.
    /// </summary>
    internal PdfReplaceResult(IReadOnlyList<PdfTextReplacement> replacements, bool invalidatesSignatures)
    {
        // ChangedCount and SkippedCount together always equal Replacements.Count. Each recounts
        // the list on every read.
        Replacements = replacements;
        InvalidatesSignatures = invalidatesSignatures;
    }

    /// <summary>Individual decisions. Manual-only strategy yields skips containing candidate evidence.</summary>
    public IReadOnlyList<PdfTextReplacement> Replacements { get; }

    /// <summary>Substitutions made.</summary>
    public int ChangedCount => Replacements.Count(r => r.Outcome != PdfReplaceOutcome.Skipped);

    /// <summary>Candidate manual evidence or strategy/configuration skips.</summary>
    public int SkippedCount => Replacements.Count(r => r.Outcome == PdfReplaceOutcome.Skipped);

    /// <summary>Whether an incremental save appended content to a signed PDF.</summary>
    public bool InvalidatesSignatures { get; }
}
