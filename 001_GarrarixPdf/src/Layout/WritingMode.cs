namespace Garrarix.Pdf.Layout;

/// <summary>The writing mode of a block: lines across the page or down it.</summary>
public enum WritingMode
{
    /// <summary>Horizontal tb.</summary>
    HorizontalTb,
    /// <summary>Vertical right to left.</summary>
    VerticalRightToLeft,
    /// <summary>Vertical left to right.</summary>
    VerticalLeftToRight,
    /// <summary>The same as <see cref="HorizontalTb"/>.</summary>
    HorizontalTopToBottom = HorizontalTb,
}
