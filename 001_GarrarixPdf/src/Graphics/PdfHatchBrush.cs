using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Parallel lines ruled over a shape: the standard hatching of a drawing, a
/// diagonal for room for expansion, a cross-hatch for a cut face.
/// </summary>
/// <remarks>
/// <para>Built on a <see cref="PdfTilingPattern"/>: a fill can only be a solid
/// colour or a pattern, and a pattern's motif tiles by itself, so the lines are
/// continuous across every fill.</para>
/// </remarks>
public sealed class PdfHatchBrush : PdfBrush
{
    /// <summary>The most patterns the brush keeps for reuse.</summary>
    public const int MaxCachedPatterns = 64;

    private readonly PdfColor? _background;
    private readonly Dictionary<(PdfMatrix Matrix, bool Evenodd), PdfTilingPattern> _patterns = new();
    private readonly Lock _lock = new();

    /// <param name="color">The colour of the lines, which are stroked.</param>
    /// <param name="spacing">Points between adjacent lines.</param>
    /// <param name="lineWidth">Points each line is thick, less than the spacing.</param>
    /// <param name="angle">Degrees anticlockwise from the x-axis; 45 is the usual reading of "diagonal".</param>
    public PdfHatchBrush(PdfColor color, double spacing, double lineWidth, double angle = 45)
    {
        color.RequireSpace(nameof(color));
        // !(spacing > 0) also rejects NaN.
        if (!(spacing > 0) || !double.IsFinite(spacing))
        {
            throw new ArgumentOutOfRangeException(nameof(spacing), spacing, "The hatch spacing must be a positive number.");
        }
        // Spacing is finite and positive here, so this comparison also rejects NaN and infinity.
        // It leaves a gap between lines.
        if (!(lineWidth > 0) || !(lineWidth < spacing))
        {
            throw new ArgumentOutOfRangeException(
                nameof(lineWidth), lineWidth, "The hatch line width must be positive and less than the spacing.");
        }
        // Any finite angle is allowed. 45 and 225 give the same lines.
        if (!double.IsFinite(angle))
        {
            throw new ArgumentOutOfRangeException(nameof(angle), angle, "The hatch angle must be a finite number.");
        }

        Color = color;
        Spacing = spacing;
        LineWidth = lineWidth;
        Angle = angle;
    }

    public PdfColor Color { get; }

    public double Spacing { get; }

    public double LineWidth { get; }

    /// <summary>Degrees anticlockwise from the x-axis.</summary>
    public double Angle { get; }

    /// <summary>Whether a second set of lines crosses the first at right angles.</summary>
    public bool Crossed { get; init; }

    /// <summary>
    /// A colour painted under the lines inside the hatched shape, or
    /// <c>null</c> for none.
    /// </summary>
    public PdfColor? Background
    {
        get => _background;
        init
        {
            value?.RequireSpace(nameof(Background));
            _background = value;
        }
    }

    /// <summary>
    /// Where a line cell is anchored, in page space.
    ///
    /// <para>A PDF pattern follows the page rather than the shape, so two
    /// filled shapes share one continuous set of lines instead of starting
    /// side by side.</para>
    /// </summary>
    public PdfPoint Origin { get; init; }

    public static PdfHatchBrush Diagonal(PdfColor color, double spacing, double lineWidth) =>
        new(color, spacing, lineWidth, 45);

    /// <remarks>45° the other way: up to the left rather than up to the right.</remarks>
    public static PdfHatchBrush ReverseDiagonal(PdfColor color, double spacing, double lineWidth) =>
        new(color, spacing, lineWidth, 135);

    public static PdfHatchBrush DiagonalCross(PdfColor color, double spacing, double lineWidth) =>
        new(color, spacing, lineWidth, 45) { Crossed = true };

    public static PdfHatchBrush Grid(PdfColor color, double spacing, double lineWidth) =>
        new(color, spacing, lineWidth, 0) { Crossed = true };

    public static PdfHatchBrush Horizontal(PdfColor color, double spacing, double lineWidth) =>
        new(color, spacing, lineWidth, 0);

    public static PdfHatchBrush Vertical(PdfColor color, double spacing, double lineWidth) =>
        new(color, spacing, lineWidth, 90);

    /// <summary>
    /// The pattern that rules the lines in the page space under <paramref name="ctm"/>, made
    /// once for each matrix and kept for reuse; with <paramref name="withBackground"/> the cell
    /// paints the background too, as a stroke needs.
    /// </summary>
    internal PdfTilingPattern PatternFor(PdfMatrix ctm, bool withBackground)
    {
        // A pattern lies in the page's default space, so the CTM is folded into its matrix.
        var matrix = PdfMatrix.Rotation(Angle) * PdfMatrix.Translation(Origin.X, Origin.Y) * ctm;
        lock (_lock)
        {
            if (_patterns.TryGetValue((matrix, withBackground), out var pattern))
            {
                return pattern;
            }
            // The cache only bounds memory: when full it starts again.
            if (_patterns.Count >= MaxCachedPatterns)
            {
                _patterns.Clear();
            }
            pattern = CreatePattern(matrix, withBackground);
            _patterns.Add((matrix, withBackground), pattern);
            return pattern;
        }
    }

    private PdfTilingPattern CreatePattern(PdfMatrix matrix, bool withBackground)
    {
        // Centred on the origin, so a cell's lines run through it.
        var half = Spacing / 2;
        // A box from -half to half with steps of Spacing makes the cells abut. For spacing 10 the
        // cell is (-5,-5)-(5,5), repeated every 10.
        var pattern = new PdfTilingPattern(
            new PdfRectangle(-half, -half, half, half), Spacing, Spacing, colored: true) { Matrix = matrix };
        var canvas = pattern.Canvas;
        if (withBackground && Background is { } background)
        {
            // The background is painted before the lines, so the lines lie on top of it.
            canvas.SetFillColor(background).Rectangle(-half, -half, Spacing, Spacing).Fill();
        }

        // The line runs to ±Spacing, past the cell edges. The cell clips it, so neighbouring cells
        // join without gaps or rounded ends.
        canvas.SetStrokeColor(Color).SetLineWidth(LineWidth).MoveTo(-Spacing, 0).LineTo(Spacing, 0);
        if (Crossed)
        {
            canvas.MoveTo(0, -Spacing).LineTo(0, Spacing);
        }
        // One stroke draws both lines with the same colour and width.
        canvas.Stroke();
        return pattern;
    }
}
