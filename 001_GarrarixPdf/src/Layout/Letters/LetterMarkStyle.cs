namespace Garrarix.Pdf.Layout.Letters;

/// <summary>How the marks of a sized letter are drawn – a set has specifications, not artwork.</summary>
/// <param name="Inset">
///     How far in the left margin the line starts, in points – what keeps a printed line off
///     the edge of the sheet.
/// </param>
/// <param name="FoldLength">The length of a fold line's dashes, in points.</param>
/// <param name="PunchLength">The length of a punch slot's dashes, in points.</param>
/// <param name="LineWidth">The line's width, in points.</param>
public sealed record LetterMarkStyle(
    double Inset,
    double FoldLength,
    double PunchLength,
    double LineWidth)
{
    /// <summary>Default dashes in a 0.4 pt stroke.</summary>
    public static LetterMarkStyle Default { get; } = new(
        Inset: Units.Mm(4),
        FoldLength: Units.Mm(5),
        PunchLength: Units.Mm(8),
        LineWidth: 0.4);
}
