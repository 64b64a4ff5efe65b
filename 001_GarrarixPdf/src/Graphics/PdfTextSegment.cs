using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// An adjustment of <see cref="Amount"/> thousandths of an em at
/// <see cref="Offset"/>, as an array element in <c>TJ</c> moves.
/// </summary>
/// <remarks>
/// Positive moves left, the way kerning subtracts from the advance, so a wide
/// letter-spacing is a negative number.
/// </remarks>
public readonly record struct PdfCodeAdjustment(int Offset, double Amount)
{
    public int Offset { get; init; } = Offset;

    public double Amount { get; init; } = Amount;
}

/// <summary>
/// One element of a <c>TJ</c> array: either a string to draw or an adjustment
/// to step the pen back by.
/// </summary>
public readonly struct PdfTextSegment
{
    /// <summary>
    /// Text null marks an adjustment. FromText rejects null, so a text segment always has a string.
    /// default(PdfTextSegment) reads as an adjustment of 0.
    /// </summary>
    private PdfTextSegment(string? text, double adjustment)
    {
        Text = text;
        Adjustment = adjustment;
    }

    /// <summary>The text to draw, or <c>null</c> for an adjustment element.</summary>
    public string? Text { get; }

    /// <summary>
    /// An advance of a mille em, exactly as a <c>TJ</c> array element: positive
    /// moves left, so negative letter-spacing is a positive number.
    /// </summary>
    public double Adjustment { get; }

    public static PdfTextSegment FromText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return new PdfTextSegment(text, 0);
    }

    public static PdfTextSegment FromAdjustment(double adjustment) => new(null, adjustment);

    /// <summary>
    /// With these conversions a mixed array such as ["A", 120, "V"] builds segments directly.
    /// </summary>
    public static implicit operator PdfTextSegment(string text) => FromText(text);

    public static implicit operator PdfTextSegment(double adjustment) => FromAdjustment(adjustment);
}
