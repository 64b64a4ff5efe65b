
namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// One composed line: its runs plus the metrics the continuation state machine,
/// the pagination rules and the vertical packer all read. Built once by the
/// composer (slice 13) and never re-derived downstream - so this record is small,
/// plain data with no algorithm (policy.md: derived records only).
/// </summary>
/// <remarks>
/// Maps the <c>LineBox</c> of spec-architecture.md. Every dimension on
/// <c>TextLayout.Line</c> (<c>Ascent</c>, <c>Descent</c>, <c>Width</c>) and every
/// lead on <c>VerticalMetrics</c> is a font design unit - scale by the font size
/// and divide by <c>UnitsPerEm</c> for points.
/// </remarks>
/// <param name="Runs">The line's runs in logical order, <c>SourceId</c>-tagged.</param>
/// <param name="Width">
/// Advance from the start of the first run's digits to the right edge of the last
/// run's digits: the trailing separation path (slice 6) is included, the leading
/// one (slice 5) and the trailing spacing the last mark allows are not.
/// </param>
/// <param name="Advance">
/// Width plus the trailing face's side bearing: the cursor a following line starts
/// from, and - once slice 21 has widened the last mark onto its trailing space - the
/// cursor the next line starts from.
/// </param>
/// <param name="Height">
/// Dominant V<sub>1</sub> ascent above the baseline plus dominant V<sub>1</sub>
/// descent below, over runs with text on this line (a font-fallback run contributes
/// its own metrics). Never collapsed flush: vertical lead is a policy leading
/// constant on top (card 3).
/// </param>
/// <param name="Baseline">
/// The dominant run's V<sub>1</sub> baseline above the block's first baseline, for
/// the vertical packer. Single-script lines yield the same whichever face dominates.
/// </param>
internal sealed record ComposedLine(
    IReadOnlyList<TextRun> Runs,
    double Width,
    double Advance,
    double Height,
    double Baseline)
{
    /// <summary>
    /// The trailing face's side bearing. The composer's trimming rule (slice 13)
    /// reads this from the same <c>TrailingPathWidth</c> it subtracts.
    /// </summary>
    public double Hang { get; init; }

    /// <summary>The line's ink: <see cref="Advance"/> less <see cref="Hang"/>.</summary>
    public double Ink => Advance - Hang;

    /// <summary>
    /// The line's typed string joined across its runs - the text the extractor
    /// reads back, done once here rather than per consumer (spec-engineering 3).
    /// </summary>
    public string? ActualText { get; init; }
}
