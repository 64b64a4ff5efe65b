namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Where a paragraph's own part sits among the document's (ISC3-019) — the
/// number and the total that compose a sparse index's answer (TBX8).
/// </summary>
/// <param name="Page">One-based, the owning column's page.</param>
/// <param name="Count">The pages the part covers.</param>
/// <param name="Set">The part's set, 0 being borderless main text.</param>
/// <remarks>
/// Present only where the owner laid a part out by itself: a paragraph met
/// mid-column learns the column's answer in its slice, not this one. The total
/// this rule asks for ("the last part") is the owner's to give.
/// </remarks>
internal readonly record struct PartPosition(int Page, int Count, int Set = 0)
{
    /// <summary>A paragraph with no part of its own — the pre-ISC3-019 answer.</summary>
    public static PartPosition Unknown { get; } = new(-1, -1);

    /// <summary>
    /// Page must be positive and no past the total. Unknown's (-1, -1) fails, and so does page 3 of
    /// 2.
    /// </summary>
    public bool IsKnown => Page > 0 && Count >= Page;

    /// <summary>
    /// True only for the final page, as in (4, 4).
    /// </summary>
    public bool IsLast => IsKnown && Page == Count;
}
