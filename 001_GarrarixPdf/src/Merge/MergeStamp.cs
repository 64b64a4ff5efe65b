using System;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Merge;

/// <summary>How a stamp's text is aligned at its position.</summary>
public enum MergeStampAlign
{
    /// <summary>The text starts at the position.</summary>
    Left,
    /// <summary>The text is centred on the position.</summary>
    Center,
    /// <summary>The text ends at the position.</summary>
    Right,
}

/// <summary>Text added on top of the PDF after all the fields have been filled in.</summary>
public sealed record MergeStamp(string Text, double X, double Y)
{
    private readonly string text = Text;
    private readonly double x = X;
    private readonly double y = Y;
    /// <summary>
    /// Defaults: the first page, Helvetica, 11 points.
    /// </summary>
    private readonly int page = 1;
    private readonly PdfFont font = PdfStandardFont.Helvetica;
    private readonly double fontSize = 11;
    /// <summary>
    /// Null is drawn as device-gray black.
    /// </summary>
    private readonly PdfColor? colour;
    private readonly MergeStampAlign align;

    /// The text of the stamp, or an empty string to draw nothing.
    public string Text { get => text; init => text = value; }
    /// The horizontal position, in points from the left edge of the page.
    public double X { get => x; init => x = value; }
    /// The vertical position, in points from the top edge of the page.
    public double Y { get => y; init => y = value; }
    /// The 1-based page of the output PDF; 0 for every page.
    public int Page { get => page; init => page = value; }
    /// The font.
    public PdfFont Font { get => font; init => font = value; }
    /// The font size, in points.
    public double FontSize { get => fontSize; init => fontSize = value; }
    /// The colour, or <see langword="null"/> for black.
    public PdfColor? Color { get => colour; init => colour = value; }
    /// What the text starts or centres or ends at.
    public MergeStampAlign Align { get => align; init => align = value; }

    /// <summary>
    /// A page beyond the end of the PDF is not checked here. Rendering warns once and skips the
    /// stamp.
    /// </summary>
    internal void Validate()
    {
        System.ArgumentNullException.ThrowIfNull(Text);
        System.ArgumentNullException.ThrowIfNull(Font);
        System.ArgumentOutOfRangeException.ThrowIfNegative(Page);
        // The negated comparison also rejects NaN. For example, 0, -2 and NaN fail, and positive
        // infinity fails the finiteness test.
        if (!(fontSize > 0) || !double.IsFinite(fontSize))
            throw new ArgumentOutOfRangeException(nameof(FontSize), fontSize, "The font size must be positive.");
        // Negative or off-page positions are accepted. Only NaN and infinity are rejected.
        if (!double.IsFinite(x) || !double.IsFinite(y))
            throw new ArgumentOutOfRangeException(nameof(X), "The position must be finite.");
    }
}
