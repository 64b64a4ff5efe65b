using System.Collections.Generic;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// An attachment <c>Zalacznik</c> within <c>Fa</c> — metadata key/value pairs, an optional heading
/// and explanatory paragraph, and data tables. The composed oneOf (Version A vs Version B) is
/// faithful because Version A's paired lists and Version B's nested table groups are mutually
/// exclusive. The closed column types and aggregation targets are FA(3) enums.
/// </summary>
public sealed record PolandAttachmentBlock(IReadOnlyList<PolandAttachmentEntry> Metadata)
{
    /// <summary>
    /// A null Metadata, from the constructor or a later init, is replaced by an empty array.
    /// </summary>
    public IReadOnlyList<PolandAttachmentEntry> Metadata { get; init => field = value ?? System.Array.Empty<PolandAttachmentEntry>(); } = Metadata ?? System.Array.Empty<PolandAttachmentEntry>();

    /// <summary>
    /// Left null when absent; it is not turned into an empty string.
    /// </summary>
    public string? Heading { get; init; }

    /// <summary>
    /// This is not a constructor parameter. It starts empty, and assigning null also yields empty.
    /// </summary>
    public IReadOnlyList<string> Paragraphs { get; init => field = value ?? System.Array.Empty<string>(); } = System.Array.Empty<string>();

    /// <summary>
    /// Attachment data tables (FA(3) <c>TZalacznik_Zestaw_Tabela</c>) — up to 20, each with its own
    /// column schema, up to 1 000 rows, optional aggregation sums, and optional metadata pairs.
    /// </summary>
    public IReadOnlyList<PolandAttachmentTable> Tables { get; init => field = value ?? System.Array.Empty<PolandAttachmentTable>(); } = System.Array.Empty<PolandAttachmentTable>();
}
