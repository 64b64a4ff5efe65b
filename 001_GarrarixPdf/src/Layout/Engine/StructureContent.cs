namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The kinds of content whose place in the document the structure pass resolves.</summary>
[Flags]
public enum StructureContent
{
    /// <summary>None.</summary>
    None = 0,
    /// <summary>Headings.</summary>
    Headings = 1,
    /// <summary>Captions.</summary>
    Captions = 2,
    /// <summary>Lists.</summary>
    Lists = 4,
    /// <summary>Footnotes.</summary>
    Footnotes = 8,
    /// <summary>Endnotes.</summary>
    Endnotes = 16,
    /// <summary>Endnote lists.</summary>
    EndnoteLists = 32,
    /// <summary>Side notes.</summary>
    SideNotes = 64,
    /// <summary>Marks.</summary>
    Marks = 128,
    /// <summary>Index terms.</summary>
    IndexTerms = 256,
    /// <summary>Tallies.</summary>
    Tallies = 512,
}
