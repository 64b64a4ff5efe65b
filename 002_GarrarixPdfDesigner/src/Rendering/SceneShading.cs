using Avalonia;
using Garrarix.Pdf;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// Shadings as brushes: the axial and radial (types 2 and 3) shadings become real gradients,
/// the remaining types a half-transparent flat colour their function gives mid-range.
/// </summary>
internal static class SceneShading
{
    /// <summary>The stops an axial or radial gradient is sampled at between its breaks.</summary>
    private const int Samples = 24;

    /// <summary>
    /// A brush for the shading object, in its user space (the caller transforms into place).
    /// The function's breaks become two stops each, so the gradient keeps its hard edges.
    /// </summary>
    public static SceneBrush? Read(PdfObject? value, PdfDictionary? resources, Matrix toItem, double alpha,
        List<string> warnings)
    {
        value = value?.Resolve();
        if (value is not (PdfDictionary or PdfStream))
        {
            return null;
        }

        var dictionary = value is PdfStream object_ ? object_.Dictionary : (PdfDictionary)value;
        int type = (int)(PdfObjects.Number(dictionary, "ShadingType") ?? 0);
        var space = SceneColorSpace.Read(PdfObjects.Get(dictionary, "ColorSpace"), resources, warnings);
        var function = SceneFunction.Read(PdfObjects.Get(dictionary, "Function"));
        var coords = PdfObjects.Numbers(PdfObjects.Array(dictionary, "Coords"));
        bool axialOrRadial = type is 2 or 3;
        // Types other than 2 and 3, an unreadable function, or too few Coords fall back to one
        // flat colour at half the given alpha.
        if (function is null || !axialOrRadial || coords.Length < (type == 2 ? 4 : 6))
        {
            warnings.Add($"A shading of type {type} is shown as a flat colour.");
            var initial = function?.Evaluate(0.5) ?? space.Initial();
            return new SolidSceneBrush(space.ToColor(initial, alpha * 0.5));
        }

        double[]? tin = PdfObjects.Numbers(PdfObjects.Array(dictionary, "Domain"));
        double[] domain = tin is { Length: 2 } ? tin : [0, 1];
        // Stops sit at 0, 1/24, …, 1 (25 positions). The sorted set keeps them ascending and drops
        // a repeat when a break lands on one.
        var positions = new SortedSet<double> { 0 };
        for (int i = 0; i <= Samples; i++)
        {
            positions.Add((double)i / Samples);
        }

        // Either side of every break, so neither side's shade spills into the other.
        foreach (double boundary in function.Breaks)
        {
            // Example: Domain [0 1] with a break at 0.5 adds stops at 0.499999 and 0.5. The first
            // evaluates the left function and the second the right. A zero-width domain gives NaN
            // or infinity here, which the range test drops.
            double position = (boundary - domain[0]) / (domain[1] - domain[0]);
            if (position > 0 && position < 1)
            {
                positions.Add(Math.Max(0, position - 1e-6));
                positions.Add(position);
            }
        }

        var stops = new List<SceneGradientStop>(positions.Count);
        foreach (double position in positions)
        {
            var colour = space.ToColor(function.Evaluate(domain[0] + position * (domain[1] - domain[0])), alpha);
            stops.Add(new SceneGradientStop(position, colour));
        }

        // Radial Coords are x0 y0 r0 x1 y1 r1: centres come from entries 0–1 and 3–4, and radii
        // from entries 2 and 5.
        return type == 2
            ? new GradientSceneBrush(false, new Point(coords[0], coords[1]), new Point(coords[2], coords[3]),
                0, 0, stops, toItem)
            : new GradientSceneBrush(true, new Point(coords[0], coords[1]),
                new Point(coords[3], coords[4]), coords[2], coords[5], stops, toItem);
    }
}
