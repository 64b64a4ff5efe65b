using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>The underlying resource of a found object: its dictionary and, when
/// indirect or drawn by a scanned content stream, its object id and page.</summary>
internal readonly record struct Found(PdfDictionary Dictionary, PdfObjectId? Id, int Page, PdfStream? Stream = null);

/// <summary>Facts gathered from decoded content-stream and resource dictionaries.</summary>
internal sealed class ContentFacts
{
	public const int MaxInvalidLanguages = 64;
	/// <summary>
	/// Keyed by reference, so one dictionary object reached from several pages shares a single
	/// entry, while distinct dictionaries with equal contents stay apart.
	/// </summary>
	public Dictionary<PdfDictionary, FontUse> Fonts { get; } = new(ReferenceEqualityComparer.Instance);
	public List<Found> Images { get; } = [];
	public List<Found> Forms { get; } = [];
	public List<Found> PostScript { get; } = [];
	public List<Found> GraphicsStates { get; } = [];
	public List<Found> Shadings { get; } = [];
	public List<Found> IccProfiles { get; } = [];
	public List<Found> Annotations { get; } = [];
	public List<Found> Groups { get; } = [];
	public Dictionary<DeviceColor, int> DeviceColors { get; } = [];
	public List<(int Page, string Operator)> InlineImages { get; } = [];
	public List<(int Page, string Operator)> UndefinedOperators { get; } = [];
	public List<(int Page, string Intent)> RenderingIntents { get; } = [];
	public List<int> DeepNesting { get; } = [];
	public List<(int Page, int N)> DeviceNComponents { get; } = [];
	public List<(string Name, PdfObject Tint, PdfObject Alternate, int Page)> Separations { get; } = [];
	public List<(PdfArray Space, int Page)> DeviceNSpaces { get; } = [];
	/// <summary>
	/// A set, so each page and paint pair is recorded once however often it occurs.
	/// </summary>
	public HashSet<(int Page, OverprintPaint Paint)> WhiteOverprint { get; } = [];
	/// <summary>
	/// Sorted and distinct, so pages come out in ascending order without repeats.
	/// </summary>
	public SortedSet<int> CmykOverprintModeOne { get; } = [];
	/// <summary>
	/// Ordinal keys keep tags that differ only in case as separate entries.
	/// </summary>
	public Dictionary<string, int> InvalidLanguages { get; } = new(StringComparer.Ordinal);
	/// <summary>Whether the rescan budget has already been spent.</summary>
	public bool RescanBudgetSpent { get; set; }
	/// <summary>How many Form XObjects were actually decoded.</summary>
	public int FormReads { get; set; }
	/// <summary>How many extra decodes a naive walk would have done.</summary>
	public int FormReplays { get; set; }
}
