namespace Garrarix.Pdf.Signatures;

/// <summary>What a check made out about a document's later revisions — the answer to "what changed after this signature".</summary>
/// <param name="Classification">The class the changes fall into.</param>
/// <param name="ChangedObjects">The objects that differ from those the signature covers, in order.</param>
/// <param name="IsPermitted">Whether the changes stayed within what the signature permits.</param>
public sealed record PdfModificationReport(
    PdfModificationClass Classification,
    IReadOnlyList<int> ChangedObjects,
    bool IsPermitted)
{
    /// <summary>A report of no changes — the answer for a signature with nothing after it.</summary>
    public static PdfModificationReport None { get; } =
        new(PdfModificationClass.None, [], true);

    /// <summary>Gets the names of the locked fields the changes touched; empty when nothing covered was touched.</summary>
    public IReadOnlyList<string> ChangedLockedFields { get; init; } = [];
}
