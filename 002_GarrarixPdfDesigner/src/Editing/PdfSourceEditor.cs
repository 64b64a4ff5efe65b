using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.Editing;

// Editing operations over PDF Markup source text.

/// <summary>
/// Result of an edit operation: a human verb for the menu plus the source
/// position to select once the edited text has been rendered. Same shape
/// the preview selection already uses, so the source-selection sync is
/// the single mechanism for every selecting edit.
/// </summary>
public sealed record EditResult(string Label, SourcePosition? Selection);

/// <summary>
/// One step of the editor undo history, pairing the label of a committed
/// edit with the source position it leaves selected — so undo/redo lands
/// back on the element the edit touched.
/// </summary>
public sealed record UndoStep(string Label, SourcePosition? Selection);

/// <summary>
/// The user's choice from the Document properties → Bookmarks dialog: how
/// many heading levels are shown as bookmarks, and whether the bookmark
/// panel opens with the document.
/// </summary>
public sealed record BookmarkSettings(int Depth, bool OpenPanel);

/// <summary>Everything Show in explorer prints about one master page definition.</summary>
public sealed record MasterInfo(string? Name, SourcePosition Position, int Uses)
{
    /// <summary>How the master reads in the list — the default one has no name.</summary>
    public string DisplayName => Name ?? "Default";
}

/// <summary>
/// Contiguous range of block indices on a page, plus how flow crosses it.
/// </summary>
/// <param name="First">First block index on the page, or -1 if the page is
/// empty.</param>
/// <param name="Last">Last block index on the page; less than First when
/// empty.</param>
public sealed record PageBlocks(int First, int Last)
{
    /// <summary>True when the page's first block continues from the
    /// previous page without a break, or its last block runs on — such a range
    /// cannot move without taking neighbouring blocks along.</summary>
    public bool RunOn { get; init; }

    /// <summary>Block index just before the range, or null when the
    /// range starts the document.</summary>
    public int? Before { get; init; }

    /// <summary>Block index just after the range, or null when the
    /// range ends the document.</summary>
    public int? After { get; init; }

    /// <summary>True when the range contains at least one block.</summary>
    public bool HasBlocks => First >= 0 && Last >= First;
}

/// <summary>
/// What moving a page's blocks changes across the layout — enough to decide
/// whether the document's first page changes, which needs a confirmation.
/// </summary>
/// <param name="ChangesFirstPage">True when moving the blocks changes which
/// blocks occupy the document's first page on the carrying engine.</param>
public sealed record PageMoveTrial(bool ChangesFirstPage);

/// <summary>
/// A page section in the source: the unit that opens it, its kind, and an optional break position
/// and master name, either of which may be null. IsFixedPage compares against Page alone, so every
/// other kind, including any kind added later, counts as a flowing page-sequence. As a record, two
/// sections with the same positions, kind and master compare equal.
/// </summary>
public sealed record PageSection(
    SourcePosition Unit,
    PageSectionKind Kind,
    SourcePosition? Break,
    string? Master)
{
    /// <summary>True for a fixed `page`, false for a flowing `page-sequence`.</summary>
    public bool IsFixedPage => Kind == PageSectionKind.Page;

    /// <summary>True when the section opens with a section break rather than with its unit.</summary>
    public bool StartsWithBreak => Break is not null;
}
