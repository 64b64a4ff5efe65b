namespace Garrarix.Pdf.Designer.Editing;

/// <summary>One of a paragraph's indents or spaces.</summary>
public enum ParagraphMeasure
{
    /// <summary>The indent from the left.</summary>
    LeftIndent,

    /// <summary>The indent from the right.</summary>
    RightIndent,

    /// <summary>The first line's indent.</summary>
    FirstLine,

    /// <summary>The space above the paragraph.</summary>
    SpaceBefore,

    /// <summary>The space below the paragraph.</summary>
    SpaceAfter,
}
