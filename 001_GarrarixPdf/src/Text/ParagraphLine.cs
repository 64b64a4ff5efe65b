namespace Garrarix.Pdf.Text;

/// <summary>
/// A line of a broken paragraph: where it starts and ends in the items given, and how far its glues are stretched
/// or shrunk to fill its measure.
/// </summary>
/// <param name="Start">The first item of the line, inclusive.</param>
/// <param name="End">The item of the break the line ends at.</param>
/// <param name="Ratio">
/// How far the glues are stretched or shrunk when the line is filled, as a fraction of their total reach: one is
/// them stretched out entirely, minus one is them shrunk back entirely.
/// </param>
public readonly record struct ParagraphLine(int Start, int End, double Ratio);
