namespace Garrarix.Pdf.Tools;

using Garrarix.Pdf.Graphics;

/// <summary>
/// The ink one page uses, per separation.
/// </summary>
public sealed record PdfPageInk {
	/// <summary>Which page within the document, counted from <c>1</c>.</summary>
	public int PageNumber { get; init; }

	/// <summary>How much of each separation the page places.</summary>
	public IReadOnlyList<PdfSeparationInk> Separations { get; init; } = [];

	/// <summary>How much ink the page places in all, the sum of its separations' average coverage.</summary>
	public double TotalCoverage => this.Separations.Sum(s => s.AverageCoverage);

	/// <summary>The most ink any one area of the page places in all, the colorants stacked as printed.</summary>
	public double MaximumTotalAreaCoverage { get; init; }

	/// <summary>Where about on the page <see cref="MaximumTotalAreaCoverage"/> is, if anything is printed.</summary>
	public PdfPoint? MaximumAt { get; init; }

	/// <summary>How much of the page ink is placed over the limit, as a fraction of the page.</summary>
	public double AreaAboveLimit { get; init; }

	/// <summary>How many pixels the page was rendered into, horizontally.</summary>
	public int PixelWidth { get; init; }

	/// <summary>How many pixels the page was rendered into, vertically.</summary>
	public int PixelHeight { get; init; }

	/// <summary>The heat map of where ink exceeds the limit, or nothing, see <see cref="PdfInkOptions.HeatMap"/>.</summary>
	public ReadOnlyMemory<byte> HeatMapPng { get; init; }

	/// <summary>Things about the page that interfere with measuring its ink.</summary>
	public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// One colorant's coverage over a page.
/// </summary>
/// <param name="Name">The colorant's name.</param>
/// <param name="AverageCoverage">The average coverage of the colorant over the page, as a fraction of <c>1</c>.</param>
/// <param name="MaximumCoverage">The most coverage the colorant places over any one area, as a fraction of <c>1</c>.</param>
public sealed record PdfSeparationInk(string Name, double AverageCoverage, double MaximumCoverage);
