namespace Garrarix.Pdf.Writing;

/// <summary>
/// The source bytes behind an entry in an indirect-object table: <paramref name="Whole"/>
/// and <paramref name="Body"/> of the object, its generation and whether it is unchanged.
/// </summary>
internal sealed record ObjectSource(
    ReadOnlyMemory<byte> Whole,
    ReadOnlyMemory<byte> Body,
    int Generation,
    bool Clean)
{
    public long Stamp { get; init; }

    public bool ReachesEnd { get; init; }

    /// <summary>
    /// Empty bytes at generation 0, with Clean false so it never counts as unchanged.
    /// </summary>
    public static ObjectSource None { get; } = new(
        ReadOnlyMemory<byte>.Empty, ReadOnlyMemory<byte>.Empty, 0, false);
}
