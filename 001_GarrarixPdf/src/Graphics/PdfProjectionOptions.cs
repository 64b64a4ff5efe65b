namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Control how a model is laid flat. <see cref="Default" /> is right for most documents, so start
/// there and change the part that matters.
/// </summary>
public sealed record PdfProjectionOptions
{
    /// <summary>The defaults, tolerance 0.1.</summary>
    public static PdfProjectionOptions Default { get; } = new();

    /// <summary>How much of the model is drawn.</summary>
    public PdfProjection Mode { get; init; }

    /// <summary>
    /// How far actual geometry may deviate from the faithful picture, in model units.
    /// Lower it for inspection views, raise it for speed.
    /// </summary>
    public double Tolerance
    {
        // An initializer writes the backing field directly, so the default below never passes
        // through init; only values set by callers or with expressions are checked.
        get;
        // Zero and NaN both fail the first test, so only a positive finite tolerance is kept.
        init => field = value > 0 && double.IsFinite(value)
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value),
                value, "The tolerance must be a positive number.");
    } = 0.1;

    /// <summary>Confine the view to this region rather than fit the rotated bound to the page.</summary>
    public PdfRectangle? Bounds { get; init; }

    /// <summary>Draw faces with their outward side away. Off, those faces are left out.</summary>
    public bool BackfaceVisible { get; init; } = true;

    /// <summary>How many times a Gouraud patch may split, between 0 and 20 (12 by default).</summary>
    public int MaxMeshDepth
    {
        get;
        // Both bounds are inclusive, so 0 and 20 are valid depths.
        init => field = value is >= 0 and <= 20
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value),
                value, "The mesh depth is between 0 and 20.");
    } = 12;

    /// <summary>The most Gouraud patches one projection may submit (at least two, 20 000 by default).</summary>
    public int MaxMeshPieces
    {
        get;
        // Budgets of 0 or 1 throw; there is no upper limit.
        init => field = value >= 2
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value),
                value, "The mesh piece budget is at least 2.");
    } = 20_000;

    /// <summary>Called with the text of each warning.</summary>
    public Action<string>? OnWarning { get; init; }

    /// <summary>Extra colour laid flat around a curved face's Gouraud patches, in model units (0.25 by default).</summary>
    public double SeamOverlap
    {
        get;
        // Unlike Tolerance, zero is accepted here; NaN fails the comparison and is rejected.
        init => field = value >= 0 && double.IsFinite(value)
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value),
                value, "The seam overlap must be 0 or more.");
    } = 0.25;

    /// <summary>Show real text by filling its glyph outlines, so it matches on every viewer. Off, it is drawn as page text.</summary>
    public bool TextAsPaths { get; init; } = true;

    /// <summary>How a real image mapped onto the model is drawn.</summary>
    public PdfImageProjection Images { get; init; }

    /// <summary>How finely a mapped image is subdivided, in pixels per inch (150 by default).</summary>
    public double WarpResolution
    {
        get;
        // A range pattern on a double needs no IsFinite call, because NaN and both infinities fall
        // outside it.
        init => field = value is >= 1 and <= 1200
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value),
                value, "The warp resolution is between 1 and 1200 pixels per inch.");
    } = 150;
}
