namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The kind of a field, a value filled in once the layout is known.</summary>
public enum FieldKind
{
    /// <summary>Page number.</summary>
    PageNumber,
    /// <summary>Page count.</summary>
    PageCount,
    /// <summary>Page of.</summary>
    PageOf,
    /// <summary>Page label.</summary>
    PageLabel,
    /// <summary>Physical page number.</summary>
    PhysicalPageNumber,
    /// <summary>Section page number.</summary>
    SectionPageNumber,
    /// <summary>Section page count.</summary>
    SectionPageCount,
    /// <summary>Section first page.</summary>
    SectionFirstPage,
    /// <summary>Section last page.</summary>
    SectionLastPage,
    /// <summary>Last page of.</summary>
    LastPageOf,
    /// <summary>Page of entry.</summary>
    PageOfEntry,
    /// <summary>Heading page.</summary>
    HeadingPage,
    /// <summary>Heading text.</summary>
    HeadingText,
    /// <summary>Running heading.</summary>
    RunningHeading,
    /// <summary>Title of.</summary>
    TitleOf,
    /// <summary>Reference.</summary>
    Reference,
    /// <summary>Caption text.</summary>
    CaptionText,
    /// <summary>Date.</summary>
    Date,
    /// <summary>Metadata.</summary>
    Metadata,
    /// <summary>Mark.</summary>
    Mark,
    /// <summary>First mark.</summary>
    FirstMark,
    /// <summary>Last mark.</summary>
    LastMark,
    /// <summary>Inline mark.</summary>
    InlineMark,
    /// <summary>Footnote.</summary>
    Footnote,
    /// <summary>Endnote.</summary>
    Endnote,
    /// <summary>Side note.</summary>
    SideNote,
    /// <summary>Index term.</summary>
    IndexTerm,
    /// <summary>Index pages.</summary>
    IndexPages,
    /// <summary>Number of.</summary>
    NumberOf,
    /// <summary>Table count.</summary>
    TableCount,
    /// <summary>Table sum.</summary>
    TableSum,
    /// <summary>Sum.</summary>
    Sum,
    /// <summary>Page sum.</summary>
    PageSum,
    /// <summary>Running sum.</summary>
    RunningSum,
    /// <summary>Carried sum.</summary>
    CarriedSum,
    /// <summary>Computed.</summary>
    Computed,
    /// <summary>Tally.</summary>
    Tally,
    /// <summary>Word count.</summary>
    WordCount,
    /// <summary>Character count.</summary>
    CharacterCount,
    /// <summary>Reading time.</summary>
    ReadingTime,
}
