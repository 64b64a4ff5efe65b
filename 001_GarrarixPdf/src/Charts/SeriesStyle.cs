namespace Garrarix.Pdf.Charts;

using System.Collections.Generic;
using Garrarix.Pdf.Graphics;

/// <summary>How one series is drawn.</summary>
/// <param name="Color">The series colour.</param>
/// <param name="Marker">The marker shape.</param>
/// <param name="Dash">The dash pattern of a line series.</param>
/// <param name="LineWidth">The line width in points.</param>
public readonly record struct SeriesStyle(PdfColor Color, MarkerShape Marker, IReadOnlyList<double> Dash, double LineWidth);
