namespace Garrarix.Pdf.Tools;

/// <summary>
/// The ink a set of pages use, the result of <see cref="PdfInk.Measure"/>.
/// </summary>
public sealed record PdfInkReport {
	/// <summary>How many dots per inch each page was rendered at.</summary>
	public double Resolution { get; init; }

	/// <summary>The limit each page was measured against, see <see cref="PdfInkOptions.TotalAreaCoverageLimit"/>.</summary>
	public double TotalAreaCoverageLimit { get; init; }

	/// <summary>How each page's separations' average coverage is worked out.</summary>
	public string Method { get; init; } = string.Empty;

	/// <summary>Notices about the document as a whole.</summary>
	public IReadOnlyList<string> Notes { get; init; } = [];

	/// <summary>The measured pages, in document order.</summary>
	public IReadOnlyList<PdfPageInk> Pages { get; init; } = [];

	/// <summary>The most total area coverage any page carries, <c>0</c> when no page was measured.</summary>
	public double MaximumTotalAreaCoverage => this.Pages.Count is 0 ? 0 : this.Pages.Max(p => p.MaximumTotalAreaCoverage);
}
