using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// One jurisdictional variation of a core e-invoice profile.
/// </summary>
public sealed record EInvoiceProfileDefinition
{
	public required string Id { get; init; }

	public required string Name { get; init; }

	public required EInvoiceProfile BaseProfile { get; init; }

	/// <summary>
	/// The guideline identifier this jurisdiction's invoices carry.
	/// </summary>
	public required string GuidelineId { get; init; }

	/// <summary>
	/// Patterns matched against the invoice's own guideline identifier: a
	/// trailing <c>*</c> is a prefix match, anything else exact. Lets a filing
	/// whose customization identifier carries a build or version suffix still be
	/// recognised as this jurisdiction.
	/// </summary>
	public IReadOnlyList<string> Identifiers { get; init; } = Array.Empty<string>();

	public string? BusinessProcess { get; init; }

	public required IReadOnlyList<EInvoiceSyntaxVersion> Syntaxes { get; init; }

	public string? FileName { get; init; }

	public AFRelationship? Relationship { get; init; }

	public IReadOnlyList<string> SchemaSets { get; init; } = Array.Empty<string>();

	public IReadOnlyList<string> RulePacks { get; init; } = Array.Empty<string>();

	public IReadOnlyList<string> CodeListOverlays { get; init; } = Array.Empty<string>();

	public IReadOnlyList<EInvoiceKeyDate> KeyDates { get; init; } = Array.Empty<EInvoiceKeyDate>();

	/// <summary>
	/// ISO 3166-1 alpha-2 country code.
	/// </summary>
	public string? Country { get; init; }

	/// <summary>Whether the profile has a PDF form: a file name and a relationship for the XML it embeds.</summary>
	public bool HasPdfForm => FileName is not null && Relationship is not null;

	public bool Supports(EInvoiceSyntax syntax)
	{
		foreach (EInvoiceSyntaxVersion candidate in Syntaxes)
		{
			if (candidate.Syntax == syntax)
				return true;
		}
		return false;
	}

	/// <summary>
	/// True when <paramref name="guidelineId"/> is this jurisdiction's own, either
	/// exactly or by one of its <see cref="Identifiers"/> matching.
	/// </summary>
	public bool Matches(string guidelineId)
	{
		// A bare "*" pattern scores 0, which still counts as a match.
		return MatchLength(guidelineId) >= 0;
	}

	/// <summary>
	/// Match specificity, for resolving an id that more than one definition claims.
	/// -1 is no match, an exact <see cref="GuidelineId"/> match scores its full length,
	/// and a pattern scores its prefix length, so a longer prefix outranks a shorter
	/// one without depending on registration order.
	/// </summary>
	internal int MatchLength(string guidelineId)
	{
		// Surrounding whitespace in the invoice's id is ignored, and a blank or whitespace-only id
		// never matches anything.
		ReadOnlySpan<char> id = guidelineId.AsSpan().Trim();
		if (id.Length == 0)
			return -1;
		// Case-insensitive, so casing differences in a filing still match.
		int best = id.Equals(GuidelineId.AsSpan(), StringComparison.OrdinalIgnoreCase) ? GuidelineId.Length : -1;
		foreach (string pattern in Identifiers)
		{
			int score = PatternMatch(pattern, id);
			// Only the highest score is kept, not which pattern produced it.
			if (score > best)
				best = score;
		}
		return best;
	}

	private static int PatternMatch(string pattern, ReadOnlySpan<char> id)
	{
		if (pattern.EndsWith('*'))
		{
			// Drops the trailing star, so "urn:x:*" against "urn:x:v2" scores 6, the prefix
			// length. A bare "*" scores 0: it matches any non-empty id but loses to every other
			// hit.
			ReadOnlySpan<char> prefix = pattern.AsSpan(0, pattern.Length - 1);
			return id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? prefix.Length : -1;
		}
		return id.Equals(pattern.AsSpan(), StringComparison.OrdinalIgnoreCase) ? pattern.Length : -1;
	}
}
