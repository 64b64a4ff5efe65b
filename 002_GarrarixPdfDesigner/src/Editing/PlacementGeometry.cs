namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The geometry an inserted block lands with on the page it was dropped on: where it starts and how
/// wide it is.
/// </summary>
/// <param name="X">Left edge of the block, in page points.</param>
/// <param name="Y">Top edge of the block, in page points.</param>
/// <param name="Width">Outer width of the block, in page points.</param>
public readonly record struct PlacementGeometry(double X, double Y, double Width);
