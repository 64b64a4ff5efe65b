namespace Garrarix.Pdf.Text;

/// <summary>What an item of a broken paragraph is.</summary>
public enum ParagraphItemKind : byte
{
    /// <summary>A box of content, which a line is wide enough to hold or is not.</summary>
    Box,

    /// <summary>
    /// A glue between the boxes, which a line stretches or shrinks to fill its measure exactly and where a break
    /// may be taken, costing nothing.
    /// </summary>
    Glue,

    /// <summary>
    /// A point where a break may or must be taken, at a <see cref="ParagraphItem.Cost"/> that is what taking it
    /// adds to how far wrong the line is made to be, and whose <see cref="ParagraphItem.Width"/> is what is added
    /// to the line if the break is taken, as of a hyphen.
    /// </summary>
    Penalty,
}
