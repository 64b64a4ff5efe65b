namespace Garrarix.Pdf.Designer.Editing;

/// <summary>What opens a page section in the source.</summary>
public enum PageSectionKind
{
    /// <summary>A flowing page-sequence.</summary>
    Flow,

    /// <summary>A fixed page: exactly one page.</summary>
    Page,

    /// <summary>A data merge: the sequence repeats for each record.</summary>
    Merge,
}
