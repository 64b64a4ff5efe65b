namespace Garrarix.Pdf.Svg;

/// <summary>
/// Characters of a text with one style: a stretch of <c>text</c> or <c>tspan</c> content.
/// <see cref="X"/> and <see cref="Y"/> start a new chunk where given.
/// </summary>
/// <param name="Text">The characters, with white space collapsed.</param>
/// <param name="X">The absolute x of the run, or <see langword="null"/> to go on from the pen.</param>
/// <param name="Y">The absolute y of the run, or <see langword="null"/> to go on from the pen.</param>
/// <param name="Dx">The shift along x before the run.</param>
/// <param name="Dy">The shift along y before the run.</param>
/// <param name="Style">The run's style.</param>
/// <param name="Path">The path the run is set along, or <see langword="null"/>.</param>
internal sealed record SvgTextRun(string Text, double? X, double? Y, double Dx, double Dy, SvgStyle Style, SvgTextPath? Path);
