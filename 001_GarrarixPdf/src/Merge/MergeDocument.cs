namespace Garrarix.Pdf.Merge;

/// <summary>One record's document, kept.</summary>
public sealed record MergeDocument(
    MergeRecord Record,
    string Key,
    string FileName,
    int PageCount,
    ReadOnlyMemory<byte> Pdf);

/// <summary>One merged record, as the manifest lists it.</summary>
public sealed record MergeManifestEntry(
    int Number,
    string Key,
    string FileName,
    int FirstPage,
    int PageCount,
    IReadOnlyDictionary<string, string> Fields);

/// <summary>One record left out of a merge.</summary>
public sealed record MergeSkippedRecord(int Number, string Key, string Reason);

/// <summary>A problem a merge noticed but could carry on past.</summary>
public sealed record MergeWarning(int? Number, string Message)
{
    /// <summary>How many records the warning covers.</summary>
    public int Records { get; init; } = 1;
}
