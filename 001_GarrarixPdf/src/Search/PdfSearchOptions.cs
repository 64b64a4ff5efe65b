namespace Garrarix.Pdf.Search;

/// <summary>How a text search should match.</summary>
public sealed record PdfSearchOptions
{
	private readonly int? _maxEdits;
	private readonly int? _maxHits;
	private readonly TimeSpan _regexTimeout = TimeSpan.FromSeconds(2);

	public PdfSearchMode Mode { get; init; }
	public bool IgnoreCase { get; init; } = true;
	public bool IgnoreDiacritics { get; init; }
	/// <summary><c>ß</c> equals <c>ss</c>.</summary>
	public bool ExpandUmlauts { get; init; }
	/// <summary><c>1.000</c> equals <c>1000</c>.</summary>
	public bool IgnoreNumberFormat { get; init; }
	public bool WholeWords { get; init; }
	/// <summary>Locale for case folding, for example <c>de-DE</c>.</summary>
	public string? Language { get; init; }
	/// <summary>Zero-based page range to search, or everything when null.</summary>
	public Range? Pages { get; init; }
	/// <summary>
	/// Largest edit distance accepted in <see cref="PdfSearchMode.Fuzzy"/> mode.
	/// Queries of up to five characters default to one edit, longer ones two.
	/// </summary>
	public int? MaxEdits
	{
		get => _maxEdits;
		init
		{
			// Null passes and means the length-based default from EditLimit.
			if (value is < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(value), value, "The edit limit cannot be negative.");
			}
			_maxEdits = value;
		}
	}
	/// <summary>Use tagged headings for sections instead of inferred lines.</summary>
	public bool UseStructureTree { get; init; } = true;
	/// <summary>Allow confusable digits in regular expression matches on raster pages.</summary>
	public bool OcrTolerant { get; init; }
	public int? MaxHits
	{
		get => _maxHits;
		init
		{
			// Null means no limit. Zero is rejected along with negatives.
			if (value is <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(value), value, "The hit limit must be positive.");
			}
			_maxHits = value;
		}
	}
	/// <summary>Wall-clock limit for a single regular expression page scan.</summary>
	public TimeSpan RegexTimeout
	{
		get => _regexTimeout;
		init
		{
			// Timeout.InfiniteTimeSpan is negative, so it is rejected too.
			if (value <= TimeSpan.Zero)
			{
				throw new ArgumentOutOfRangeException(nameof(value), value, "The timeout must be positive.");
			}
			_regexTimeout = value;
		}
	}

	/// <summary>
	/// A shared instance whose init-only properties cannot be changed after construction.
	/// </summary>
	public static PdfSearchOptions Default { get; } = new();

	internal FoldFlags Flags => (IgnoreCase ? FoldFlags.Case : 0)
		| (IgnoreDiacritics ? FoldFlags.Diacritics : 0)
		| (ExpandUmlauts ? FoldFlags.Umlauts : 0)
		| (IgnoreNumberFormat ? FoldFlags.Numbers : 0);

	/// <summary>
	/// A 5-character query allows 1 edit and a 6-character one allows 2. An explicit MaxEdits of 0
	/// demands exact matches.
	/// </summary>
	internal double EditLimit(int length) => MaxEdits ?? (length <= 5 ? 1 : 2);
}
