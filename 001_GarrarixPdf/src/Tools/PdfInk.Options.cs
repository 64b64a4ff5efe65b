namespace Garrarix.Pdf.Tools;

using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Fonts;

/// <summary>
/// Controls the rendering of a PDF page to measure its ink coverage.
/// </summary>
/// <seealso cref="PdfInkReport"/>
public sealed record PdfInkOptions
{
	/// <summary>The most the resolution will be, in dots per inch.</summary>
	public const double MaxResolution = 1200;

	/// <summary>The most pixels the rendered page will weigh.</summary>
	public const long MaxPixels = 67_108_864L;

	/// <summary>The most <see cref="Supersampling"/> will be.</summary>
	public const int MaxSupersampling = 4;

	/// <summary>
	/// Represents the default <see cref="PdfInkOptions"/>: <c>72</c> dpi and a limit of <c>300</c>% of total area coverage.
	/// </summary>
	public static PdfInkOptions Default { get; } = new();

	/// <summary>
	/// Initializes a new instance of a <see cref="PdfInkOptions"/> using the default settings.
	/// </summary>
	public PdfInkOptions() {
		// Resolution and Supersampling have no initializer, so without these lines they would stay
		// 0, which their init setters never accept.
		Resolution = 72;
		TotalAreaCoverageLimit = 300;
		Supersampling = 1;
	}

	/// <summary>Copy initialization from <paramref name="original"/>.</summary>
	private PdfInkOptions(PdfInkOptions original) {
		// With-expressions use this. A property left out here would fall back to its initializer
		// or type default in the copy. Values pass through the init setters again, which accept
		// them because the original already held them.
		Resolution = original.Resolution;
		// The copy refers to the same list as the original, and OutputProfile to the same buffer.
		Pages = original.Pages;
		TotalAreaCoverageLimit = original.TotalAreaCoverageLimit;
		HeatMap = original.HeatMap;
		Supersampling = original.Supersampling;
		ColorManagement = original.ColorManagement;
		OutputProfile = original.OutputProfile;
		FontResolver = original.FontResolver;
	}

	/// <summary>How many dots per inch the page is rendered at, <c>72</c> by default.</summary>
	public double Resolution {
		get;
		init {
			// NaN fails both bounds of the pattern, so it is rejected too.
			if (value is not (>= 1 and <= MaxResolution)) {
				throw new ArgumentOutOfRangeException(nameof(value), value, $"The resolution is between 1 and {MaxResolution} dpi.");
			}

			field = value;
		}
	}

	/// <summary>Which pages to measure, counted from <c>1</c>; same as all, by default.</summary>
	public IReadOnlyList<int>? Pages {
		get;
		init;
	}

	/// <summary>
	/// The most total area coverage an area of the page can carry before it is reported, <c>300</c> by default.
	/// </summary>
	/// <remarks>
	/// Total area coverage is the sum of the coverage of every colorant separation.
	/// </remarks>
	public double TotalAreaCoverageLimit {
		get;
		init {
			// Written as a negated comparison so that NaN, which fails every comparison, is
			// rejected along with negative limits.
			if (!(value >= 0)) {
				throw new ArgumentOutOfRangeException(nameof(value), value, $"The limit is 0 or more.");
			}

			field = value;
		}
	} = 300;

	/// <summary>Whether to also produce, for each page, a PNG heat map of where ink exceeds <see cref="TotalAreaCoverageLimit"/>, <c>false</c> by default; see <see cref="PdfPageInk.HeatMapPng"/>.</summary>
	public bool HeatMap { get; init; }

	/// <summary>
	/// How many sub-pixels a page is rendered and measured at, <c>1</c> by default.
	/// </summary>
	public int Supersampling {
		get;
		init {
			if (value is < 1 or > MaxSupersampling) {
				throw new ArgumentOutOfRangeException(nameof(value), value, $"Supersampling is between 1 and {MaxSupersampling}.");
			}

			field = value;
		}
	}

	/// <summary>Whether to work in the output intent's CMYK, <c>true</c> by default, where it has one.</summary>
	public bool ColorManagement {
		get;
		init;
	} = true;

	/// <summary>
	/// A replacement for the output intent's destination profile, none by default.
	/// </summary>
	public ReadOnlyMemory<byte> OutputProfile {
		get;
		init;
	}

	/// <summary>The resolver for fonts the document does not embed, the system's by default.</summary>
	public Func<PdfFontRequest, OpenTypeFont>? FontResolver {
		get;
		init;
	}
}
