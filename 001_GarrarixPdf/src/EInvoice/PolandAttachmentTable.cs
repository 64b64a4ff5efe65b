using System.Collections.Generic;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// An attachment data table — a column schema, data rows, optional aggregation sums, and optional
/// table metadata. Every atomic value is a string, decimal, or integer; calendar dates earlier in
/// a row remain strings because their schema type is string.
/// </summary>
public sealed record PolandAttachmentTable(
    IReadOnlyList<PolandAttachmentColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows)
{
    /// <summary>
    /// A null Columns becomes an empty array, whether it comes from the constructor or an init.
    /// </summary>
    public IReadOnlyList<PolandAttachmentColumn> Columns { get; init => field = value ?? System.Array.Empty<PolandAttachmentColumn>(); } = Columns ?? System.Array.Empty<PolandAttachmentColumn>();

    /// <summary>
    /// Only the outer list is normalised: a null Rows becomes empty, but a null inner row is kept
    /// as given.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; init => field = value ?? System.Array.Empty<IReadOnlyList<string>>(); } = Rows ?? System.Array.Empty<IReadOnlyList<string>>();

    /// <summary>
    /// This starts empty rather than coming from the constructor, and assigning null also yields
    /// empty.
    /// </summary>
    public IReadOnlyList<PolandAttachmentEntry> Metadata { get; init => field = value ?? System.Array.Empty<PolandAttachmentEntry>(); } = System.Array.Empty<PolandAttachmentEntry>();

    public string? Description { get; init; }

    /// <summary>Aggregation mappings — each target must be one of the schema's columns of a numeric type.</summary>
    public IReadOnlyList<string>? Sums { get; init; }
}
