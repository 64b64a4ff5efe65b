namespace Garrarix.Pdf.Merge;

/// <summary>
/// What one record lacks of the fields a merge needs.
/// </summary>
/// <param name="Number">The record's number, from 1.</param>
/// <param name="Key">The record's key, as the manifest names it.</param>
/// <param name="Missing">The required fields the record does not have.</param>
/// <param name="Empty">The required fields the record has but leaves empty.</param>
public sealed record MergeRecordIssue(int Number, string Key, IReadOnlyList<string> Missing, IReadOnlyList<string> Empty)
{
    /// <summary>The issue in words, such as <c>missing: name; empty: city</c>.</summary>
    public override string ToString()
    {
        var parts = new List<string>(2);
        if (Missing.Count > 0)
            parts.Add("missing: " + string.Join(", ", Missing));
        if (Empty.Count > 0)
            parts.Add("empty: " + string.Join(", ", Empty));
        return string.Join("; ", parts);
    }
}
