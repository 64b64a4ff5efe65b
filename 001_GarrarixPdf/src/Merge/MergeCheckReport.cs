namespace Garrarix.Pdf.Merge;

/// <summary>
/// The check of a data set against the fields a merge needs, made before anything renders.
/// </summary>
/// <param name="Records">The number of records checked.</param>
/// <param name="Issues">The records that lack a required field, in their order.</param>
/// <param name="RequiredFields">The fields every record must have.</param>
public sealed record MergeCheckReport(int Records, IReadOnlyList<MergeRecordIssue> Issues, IReadOnlyList<string> RequiredFields)
{
    /// <summary>Whether every record has every required field.</summary>
    public bool IsComplete => Issues.Count == 0;
}
