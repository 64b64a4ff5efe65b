namespace Garrarix.Pdf.Graphics;

/// <summary>
/// The pattern colour a canvas paints with while positions are projected: a mesh cannot
/// carry a pattern, so each paint with one is redrawn through the projection.
/// </summary>
/// <param name="Color">The pattern colour, as it was set.</param>
internal sealed record PatternColor(PdfColor Color);
