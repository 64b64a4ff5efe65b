/*
 * Supplies English, German and French texts for e-invoice validation reports, read once from an
 * embedded JSON resource on first use. Every per-language string array is indexed 0, 1 or 2, and
 * the same order is used by Index, by Three (en, de, fr) and by the Languages list. Get resolves a
 * rule code in this order: exact rule, DE-R mapping, category template, numeric range. Translated
 * messages come from a second catalogue that is loaded lazily and separately.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;

namespace Garrarix.Pdf.EInvoice;

public static class EInvoiceRuleTexts
{
	private const string ResourceName = "Garrarix.Pdf.EInvoice.Reports.einvoice-report-texts.json";

	/// <summary>
	/// Load builds Labels by position in this list, so its order must stay aligned with Index.
	/// </summary>
	public static IReadOnlyList<EInvoiceReportLanguage> Languages { get; } = [EInvoiceReportLanguage.English, EInvoiceReportLanguage.German, EInvoiceReportLanguage.French];

	public static IReadOnlyList<string> Rules => Texts.Value.RuleCodes;

	public static string? Get(string rule, EInvoiceReportLanguage language)
	{
		ArgumentNullException.ThrowIfNull(rule);

		var catalogue = Texts.Value;
		var index = Index(language);
		if (catalogue.Rules.TryGetValue(rule, out var byLanguage))
			return WithCategory(rule, byLanguage[index], index, catalogue);

		// Reached only when the exact code is unknown; for example "DE-R-001" becomes "BR-DE-1".
		// The text is returned without category substitution.
		var xrechnung = XRechnungRule(rule);
		if (xrechnung is not null && catalogue.Rules.TryGetValue(xrechnung, out byLanguage))
			return byLanguage[index];

		// For "BR-AE-05", the category is "AE" and rule[5..] is "-05", so the template key is
		// "BR-{c}-05".
		var category = CategoryOf(rule);
		if (category is not null
			&& catalogue.Templates.TryGetValue("BR-{c}" + rule[(3 + category.Length)..], out byLanguage))
			return WithCategory(rule, byLanguage[index], index, catalogue);

		// Ranges are tried in their JSON order and the first match wins. The rule must be the
		// prefix followed by exactly Digits characters. NumberStyles.None rejects signs and
		// spaces, and From and To are inclusive.
		foreach (var range in catalogue.Ranges)
		{
			if (rule.StartsWith(range.Prefix, StringComparison.Ordinal)
				&& rule.Length == range.Prefix.Length + range.Digits
				&& int.TryParse(rule.AsSpan(range.Prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
				&& number >= range.From && number <= range.To)
				return range.Texts[index];
		}

		// Null means that none of the four lookups matched.
		return null;
	}

	/// <summary>Localised business term names for an invoice element, such as BG-15, separated by "; " when several apply; null when unknown.</summary>
	public static string? GetTermName(string term, EInvoiceReportLanguage language)
	{
		ArgumentNullException.ThrowIfNull(term);
		var index = Index(language);
		var names = new List<string>();
		// "BG-15, BT-40" yields two codes. Unknown codes are dropped, so the result is null only
		// when no code is known.
		foreach (var code in term.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var name = TermName(code, index);
			if (name is not null) names.Add(name);
		}
		return names.Count == 0 ? null : string.Join("; ", names);
	}

	private static string? TermName(string term, int index)
	{
		// Catalogue terms take precedence over InvoiceViewText entries for the same code.
		if (Texts.Value.Terms.TryGetValue(term, out var names)) return names[index];
		if (InvoiceViewText.Entries.TryGetValue(term, out var viewer)) return viewer[index];
		return null;
	}

	/// <summary>Translates a validation message; English messages are returned unchanged.</summary>
	public static string? GetMessage(string message, EInvoiceReportLanguage language)
	{
		ArgumentNullException.ThrowIfNull(message);
		var index = Index(language);
		return index == 0 ? message : MessageTexts.Value.Translate(message, index, 0);
	}

	internal static IReadOnlyList<string[]> MessageTemplates() => MessageTexts.Value.Entries;

	internal static IReadOnlyList<int[]> MessageParts() => MessageTexts.Value.Parts;

	public static string Code(EInvoiceReportLanguage language) => language switch
	{
		EInvoiceReportLanguage.German => "de",
		EInvoiceReportLanguage.French => "fr",
		EInvoiceReportLanguage.English => "en",
		_ => throw new ArgumentOutOfRangeException(nameof(language), language, "Unknown report language."),
	};

	public static bool TryParseLanguage([NotNullWhen(true)] string? code, out EInvoiceReportLanguage language)
	{
		(var parsed, language) = code?.Trim().Split('-', '_')[0].ToLowerInvariant() switch
		{
			"en" => (true, EInvoiceReportLanguage.English),
			"de" => (true, EInvoiceReportLanguage.German),
			"fr" => (true, EInvoiceReportLanguage.French),
			_ => (false, EInvoiceReportLanguage.English),
		};
		return parsed;
	}

	/// <summary>
	/// A missing label throws instead of falling back to another language.
	/// </summary>
	internal static string Label(string name, EInvoiceReportLanguage language)
		=> Texts.Value.Labels[Index(language)].TryGetValue(name, out var value)
			? value
			: throw new KeyNotFoundException($"The report label '{name}' is missing.");

	internal static IReadOnlyCollection<string> LabelNames(EInvoiceReportLanguage language)
		=> Texts.Value.Labels[Index(language)].Keys;

	internal static IReadOnlyCollection<string> TermCodes() => Texts.Value.Terms.Keys;

	/// <summary>
	/// Matches only "BR-", a listed prefix, "-" and exactly two ASCII digits. "BR-S-08" gives "S",
	/// while "BR-S-8" and "BR-S-008" give null. The exact length check keeps "E" from matching
	/// "BR-AE-05".
	/// </summary>
	internal static string? CategoryOf(string rule)
	{
		if (!rule.StartsWith("BR-", StringComparison.Ordinal)) return null;
		foreach (var prefix in CategoryPrefixes)
		{
			var rest = rule.AsSpan(3);
			if (rest.Length == prefix.Length + 3
				&& rest.StartsWith(prefix.AsSpan(), StringComparison.Ordinal)
				&& rest[prefix.Length] == '-' && char.IsAsciiDigit(rest[^2]) && char.IsAsciiDigit(rest[^1]))
				return prefix;
		}
		return null;
	}

	private static readonly string[] CategoryPrefixes = ["S", "Z", "E", "AE", "IC", "G", "O", "IG", "IP", "AF", "AG"];

	/// <summary>
	/// Replaces "{category}" with the localised category name. The text is left unchanged when the
	/// rule has no category or the catalogue lacks that category.
	/// </summary>
	private static string WithCategory(string rule, string text, int index, Catalogue catalogue)
	{
		var category = CategoryOf(rule);
		return category is not null && catalogue.Categories.TryGetValue(category, out var names)
			? text.Replace("{category}", names[index], StringComparison.Ordinal)
			: text;
	}

	/// <summary>
	/// The number is parsed, so leading zeros drop out. A second segment "1" or "2" becomes "a" or
	/// "b" and any other value is kept; for example "DE-R-017-2" becomes "BR-DE-17-b". Segments
	/// after the second are ignored.
	/// </summary>
	private static string? XRechnungRule(string rule)
	{
		if (!rule.StartsWith("DE-R-", StringComparison.Ordinal)) return null;
		var parts = rule["DE-R-".Length..].Split('-');
		if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var number)) return null;
		var section = parts.Length > 1 ? "-" + (parts[1] is "1" ? "a" : parts[1] is "2" ? "b" : parts[1]) : string.Empty;
		return $"BR-DE-{number.ToString(CultureInfo.InvariantCulture)}{section}";
	}

	private static int Index(EInvoiceReportLanguage language) => language switch
	{
		EInvoiceReportLanguage.English => 0,
		EInvoiceReportLanguage.German => 1,
		EInvoiceReportLanguage.French => 2,
		_ => throw new ArgumentOutOfRangeException(nameof(language), language, "Unknown report language."),
	};

	/// <summary>
	/// Digits is the exact count of characters after Prefix; From and To are inclusive bounds.
	/// </summary>
	private sealed record RangeTexts(string Prefix, int Digits, int From, int To, string[] Texts);

	private sealed record Catalogue(
		Dictionary<string, string[]> Rules,
		string[] RuleCodes,
		Dictionary<string, string[]> Templates,
		Dictionary<string, string[]> Categories,
		RangeTexts[] Ranges,
		Dictionary<string, string>[] Labels,
		Dictionary<string, string[]> Terms);

	/// <summary>
	/// With Lazy's default thread-safe mode, Load runs once, and an exception it throws is cached
	/// and rethrown on later access.
	/// </summary>
	private static readonly Lazy<Catalogue> Texts = new(Load);
	private static readonly Lazy<EInvoiceMessageTexts> MessageTexts = new(EInvoiceMessageTexts.Load);

	private static Catalogue Load()
	{
		// A missing resource throws InvalidOperationException.
		using var stream = typeof(EInvoiceRuleTexts).Assembly.GetManifestResourceStream(ResourceName) ?? throw new InvalidOperationException($"The embedded e-invoice report texts '{ResourceName}' are missing from this build.");
		using var document = JsonDocument.Parse(stream);
		var root = document.RootElement;
		var labels = new Dictionary<string, string>[Languages.Count];
		for (var index = 0; index < labels.Length; index++)
		{
			labels[index] = new Dictionary<string, string>(StringComparer.Ordinal);
			// Labels are read from "labels" under each language code, in the order of Languages.
			foreach (var label in root.GetProperty("labels").GetProperty(Code(Languages[index])).EnumerateObject())
				labels[index][label.Name] = label.Value.GetString()!;
		}
		var ranges = new List<RangeTexts>();
		foreach (var entry in root.GetProperty("ranges").EnumerateArray())
			ranges.Add(new RangeTexts(entry.GetProperty("prefix").GetString()!, entry.GetProperty("digits").GetInt32(), entry.GetProperty("from").GetInt32(), entry.GetProperty("to").GetInt32(), Three(entry)));
		var rules = Map(root.GetProperty("rules"));
		// RuleCodes is taken from the JSON property order, which keeps the source order that the
		// dictionary does not guarantee.
		return new Catalogue(rules, [.. root.GetProperty("rules").EnumerateObject().Select(p => p.Name)], Map(root.GetProperty("templates")), Map(root.GetProperty("categories")), [.. ranges], labels, Map(root.GetProperty("terms")));
	}

	private static Dictionary<string, string[]> Map(JsonElement section)
	{
		var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
		// The indexer assignment means a repeated property name overwrites the earlier entry.
		foreach (var entry in section.EnumerateObject())
			result[entry.Name] = Three(entry.Value);
		return result;
	}

	/// <summary>
	/// The array order en, de, fr matches Index. A missing language key makes GetProperty throw.
	/// </summary>
	private static string[] Three(JsonElement entry) => [entry.GetProperty("en").GetString()!, entry.GetProperty("de").GetString()!, entry.GetProperty("fr").GetString()!];
}
