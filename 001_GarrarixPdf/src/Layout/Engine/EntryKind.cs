namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The kind of a structure entry.</summary>
public enum EntryKind
{
    /// <summary>Heading.</summary>
    Heading,
    /// <summary>Caption.</summary>
    Caption,
}
