namespace Garrarix.Pdf.Merge;

/// <summary>Declares how a merge field derives its value from the record and what happens when it is missing.</summary>
public sealed record MergeField(string Name)
{
    /// <summary>
    /// Where the value comes from. Null reads <see cref="Name"/> as a flat template variable.
    /// <c>"amount[2]"</c> is the third item of a collection.
    /// </summary>
    public string? Source { get; init; }

    /// <summary>Used when the value is missing or empty.</summary>
    public object? Default { get; init; }

    /// <summary>Rendering for the value: a number/currency format or a date/time format.</summary>
    public string? Format { get; init; }

    /// <summary>Fail the document when the value is absent.</summary>
    public bool Required { get; init; }
}
