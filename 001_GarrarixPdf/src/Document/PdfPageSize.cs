namespace Garrarix.Pdf.Document;

/// <summary>
/// A standard PDF page size in PDF points (1/72 of an inch).
/// </summary>
public readonly record struct PdfPageSize(double Width, double Height)
{
	/// <summary>
	/// The ISO/JIS A3 size: 297 x 420 mm.
	/// </summary>
	public static PdfPageSize A3 { get; } = FromMillimetres(297, 420);

	/// <summary>
	/// The ISO/JIS A4 size: 210 x 297 mm.
	/// </summary>
	public static PdfPageSize A4 { get; } = FromMillimetres(210, 297);

	/// <summary>
	/// The ISO/JIS A5 size: 148 x 210 mm.
	/// </summary>
	public static PdfPageSize A5 { get; } = FromMillimetres(148, 210);

	/// <summary>
	/// The North American Letter size: 8.5 x 11 inches.
	/// </summary>
	public static PdfPageSize Letter { get; } = new(612, 792);

	/// <summary>
	/// The North American Legal size: 8.5 x 14 inches.
	/// </summary>
	public static PdfPageSize Legal { get; } = new(612, 1008);

	/// <summary>
	/// Creates a size from metric dimensions in millimetres.
	/// </summary>
	public static PdfPageSize FromMillimetres(double width, double height) =>
		new(width * 72 / 25.4, height * 72 / 25.4);

	/// <summary>
	/// Returns the equivalent landscape orientation.
	/// </summary>
	public PdfPageSize Landscape() => Width >= Height ? this : new PdfPageSize(Height, Width);

	/// <summary>
	/// Returns the equivalent portrait orientation.
	/// </summary>
	public PdfPageSize Portrait() => Height >= Width ? this : new PdfPageSize(Height, Width);

	/// <summary>
	/// Returns a human-readable size in points.
	/// </summary>
	public override string ToString() =>
		string.Create(System.Globalization.CultureInfo.InvariantCulture,
			$"{Width:0.##} x {Height:0.##} pt");
}
