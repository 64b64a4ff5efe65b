namespace Garrarix.Pdf.Graphics;

/// <summary>One stop of a gradient brush: a colour, and its opacity, at an offset along the gradient.</summary>
/// <param name="Offset">Where the stop lies, from 0 at the start of the gradient to 1 at its end.</param>
/// <param name="Color">The colour at the stop.</param>
/// <param name="Opacity">The opacity at the stop, from 0 to 1; 1 by default.</param>
public readonly record struct PdfColorStop(double Offset, PdfColor Color, double Opacity = 1);
