namespace Garrarix.Pdf.Layout;

/// <summary>Why a page was started.</summary>
public enum PageStartReason
{
    /// <summary>Unknown.</summary>
    Unknown,
    /// <summary>Document start.</summary>
    DocumentStart,
    /// <summary>Section start.</summary>
    SectionStart,
    /// <summary>Page flow.</summary>
    PageFlow,
    /// <summary>Page break.</summary>
    PageBreak,
    /// <summary>Blank page.</summary>
    BlankPage,
    /// <summary>Spread.</summary>
    Spread,
    /// <summary>Imported page.</summary>
    ImportedPage,
    /// <summary>Avoid area overflow.</summary>
    AvoidAreaOverflow,
}
