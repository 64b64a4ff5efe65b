namespace Garrarix.Pdf.Graphics;

/// <summary>A function of several inputs that writes its outputs, sampled by <see cref="PdfSampledFunction.FromFunction"/>.</summary>
/// <param name="inputs">The input values, one per input of the function.</param>
/// <param name="outputs">Where the output values go, one per output.</param>
public delegate void PdfFunctionCallback(ReadOnlySpan<double> inputs, Span<double> outputs);
