using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The report of an e-invoice check (<see cref="EInvoiceReportKind.Validation"/>) or conversion
/// (<see cref="EInvoiceReportKind.Conversion"/>) in a machine-readable form: a list of violations
/// with a severity and the rule it breaks, the syntax, the profile and for a conversion the terms
/// the target could not carry.
/// </summary>
/// <remarks>
/// <para>
/// One report per operation. A violation is reported with its rule, a severity (errors and
/// warnings are listed in their own sections) and the text of the rule in the language of the
/// report.
/// </para>
/// <para>
/// A report is written as JSON (<see cref="ToJson(bool)"/>) or as indented text
/// (<see cref="ToText"/>). The JSON follows JSON Schema 2020-12, whose text is
/// <see cref="GenerateJsonSchema"/>; <c>syntax</c> and <c>profile</c> may be null,
/// <c>lost_terms</c> is empty for a check of the model alone and <c>lossless</c> is null for a
/// check, and <c>message_localized</c> is not among the required keys. The text is the same
/// sections, in the language of the report.
/// </para>
/// </remarks>
public sealed class EInvoiceReport
{
	/// <summary>The file name of the JSON Schema text this version of the library writes (<see cref="GenerateJsonSchema"/>).</summary>
	public const string SchemaFileName = "einvoice-report-1.schema.json";

	/// <summary>The version written with the report, <c>1</c>.</summary>
	public const int FormatVersion = 1;

	private EInvoiceReport(EInvoiceReportKind kind, EInvoiceReportLanguage language,
		string? syntax, string? profile, EInvoiceValidationResult validation,
		IReadOnlyList<EInvoiceTermLoss>? lostTerms)
	{
		Kind = kind;
		Language = language;
		Syntax = syntax;
		Profile = profile;
		RulePacks = [.. validation.RulePacks.Select(p => p.Id)];
		UncoveredRulePacks = [.. validation.UncoveredRulePacks.Select(p => p.Id)];
		RulePackNotice = validation.RulePackNotice;
		Violations = [.. validation.Violations.Select(v => Entry(v, language))];
		LostTerms = lostTerms ?? Array.Empty<EInvoiceTermLoss>();
		IsValid = validation.IsValid;
	}

	private static EInvoiceReportEntry Entry(EInvoiceRuleViolation violation, EInvoiceReportLanguage language)
	{
		// The report keeps both the English message and its translation into the language of the
		// report, which is the English message when no translation exists.
		var localized = EInvoiceRuleTexts.GetMessage(violation.Message, language) ?? violation.Message;
		return new EInvoiceReportEntry(violation.Rule, violation.Severity,
			EInvoiceRuleTexts.Get(violation.Rule, language) ?? localized, violation.Message)
		{
			LocalizedMessage = localized,
		};
	}

	/// <summary>What the report is of (<see cref="EInvoiceReportKind.Validation"/> or <see cref="EInvoiceReportKind.Conversion"/>).</summary>
	public EInvoiceReportKind Kind { get; }

	/// <summary>The language of the report.</summary>
	public EInvoiceReportLanguage Language { get; }

	/// <summary>
	/// The syntax the invoice was checked or written in, <c>"cii"</c>, <c>"ubl"</c> or
	/// <c>"ebinterface"</c>; or <see langword="null"/> for a check of the model alone.
	/// </summary>
	public string? Syntax { get; }

	/// <summary>
	/// The profile of the invoice, the identifier of the profile in the
	/// <see cref="EInvoiceProfileRegistry">profile registry</see> (<c>"en16931"</c>, <c>"xrechnung"</c>,
	/// <c>"ro-cius"</c> and like), or <see langword="null"/> when the file names no profile the
	/// library knows. For a conversion the profile of the result is reported.
	/// </summary>
	public string? Profile { get; }

	/// <summary>The identifiers of the <see cref="EInvoiceRulePack"/>s the check evaluated, in the order they were evaluated.</summary>
	public IReadOnlyList<string> RulePacks { get; }

	/// <summary>
	/// The identifiers, in <see cref="RulePacks"/>' spelling, of the packs that applied on the
	/// check's date but that the licence does not cover; empty when it covers every pack
	/// that applied.
	/// </summary>
	/// <remarks><see cref="RulePackNotice"/> names them to the reader.</remarks>
	public IReadOnlyList<string> UncoveredRulePacks { get; }

	/// <summary>
	/// The sentences about <see cref="UncoveredRulePacks"/>, or <see langword="null"/> when they
	/// are empty.
	/// </summary>
	public string? RulePackNotice { get; }

	/// <summary>The rules the invoice breaks, in the order of the check.</summary>
	public IReadOnlyList<EInvoiceReportEntry> Violations { get; }

	/// <summary>The violations of <see cref="EInvoiceSeverity.Fatal"/> severity.</summary>
	public int ErrorCount => Violations.Count(v => v.Severity == EInvoiceSeverity.Fatal);

	/// <summary>The violations of <see cref="EInvoiceSeverity.Warning"/> severity.</summary>
	public int WarningCount => Violations.Count(v => v.Severity == EInvoiceSeverity.Warning);

	/// <summary>
	/// The terms of the invoice that a conversion could not write; for a check of a read file the
	/// terms the reader did not read because the model does not hold them; and empty for a check of
	/// the model alone.
	/// </summary>
	public IReadOnlyList<EInvoiceTermLoss> LostTerms { get; }

	/// <summary>
	/// Whether the invoice meets the rules, as the check reported it; written as <c>"valid"</c>.
	/// </summary>
	public bool IsValid { get; }

	// For a conversion with a read step, the number of leading lost terms that the read lost.
	private int? _readLosses;

	/// <summary>
	/// The name of <paramref name="loss"/>'s term in <see cref="Language"/>, such as Auftragsnummer
	/// for BT-14 in German; the English description when the library has no name for the term.
	/// </summary>
	public string NameOf(EInvoiceTermLoss loss)
	{
		ArgumentNullException.ThrowIfNull(loss);
		return EInvoiceRuleTexts.GetTermName(loss.Term, Language) ?? loss.Description;
	}

	/// <summary>The title of the report in its language.</summary>
	public string Title => EInvoiceRuleTexts.Label(
		Kind == EInvoiceReportKind.Conversion ? "conversionTitle" : "validationTitle", Language);

	/// <summary>Reports the check of the model alone.</summary>
	/// <param name="validation">The result of checking the model; not <see langword="null"/>.</param>
	/// <param name="language">The language of the report.</param>
	public static EInvoiceReport Create(EInvoiceValidationResult validation,
		EInvoiceReportLanguage language = EInvoiceReportLanguage.English)
	{
		ArgumentNullException.ThrowIfNull(validation);
		return new EInvoiceReport(EInvoiceReportKind.Validation, language, syntax: null,
			profile: EInvoiceProfileRegistry.IdOf(validation.Profile), validation, lostTerms: null);
	}

	/// <summary>
	/// Reports a check of a read document, its syntax, its profile, the terms the reader did not
	/// read because the model does not hold them, and the check of its model's rules.
	/// </summary>
	/// <param name="document">The result of reading a document; not <see langword="null"/>.</param>
	/// <param name="validation">The result of checking the document's invoice; not <see langword="null"/>.</param>
	/// <param name="language">The language of the report.</param>
	public static EInvoiceReport Create(EInvoiceXmlDocument document, EInvoiceValidationResult validation,
		EInvoiceReportLanguage language)
	{
		ArgumentNullException.ThrowIfNull(document);
		ArgumentNullException.ThrowIfNull(validation);
		string? profile = document.ProfileDefinition?.Id
			?? (document.Profile is { } p ? EInvoiceProfileRegistry.IdOf(p) : null);
		return new EInvoiceReport(EInvoiceReportKind.Validation, language,
			SyntaxName(document.Syntax), profile, validation, document.UnreadTerms);
	}

	/// <summary>
	/// Reports a conversion, the syntaxes, whether it is lossless and its lost terms, and the check
	/// of the model it wrote.
	/// </summary>
	/// <param name="conversion">The result of converting a document; not <see langword="null"/>.</param>
	/// <param name="language">The language of the report.</param>
	public static EInvoiceReport ForConversion(EInvoiceConversionResult conversion,
		EInvoiceReportLanguage language)
	{
		ArgumentNullException.ThrowIfNull(conversion);
		return new EInvoiceReport(EInvoiceReportKind.Conversion, language,
			SyntaxName(conversion.Syntax), conversion.Profile.Id, conversion.Validation, conversion.LostTerms);
	}

	/// <summary>
	/// Reports a conversion with a read step, whose first <paramref name="readLosses"/> lost terms
	/// were lost by the read and the rest by the write.
	/// </summary>
	internal static EInvoiceReport ForConversionWithReadStep(
		EInvoiceConversionResult conversion, int readLosses, EInvoiceReportLanguage language)
	{
		var report = ForConversion(conversion, language);
		ArgumentOutOfRangeException.ThrowIfNegative(readLosses);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(readLosses, report.LostTerms.Count);
		report._readLosses = readLosses;
		return report;
	}

	/// <summary>Writes the report as one JSON object.</summary>
	/// <param name="writer">The writer; not <see langword="null"/>.</param>
	public void WriteTo(Utf8JsonWriter writer)
	{
		ArgumentNullException.ThrowIfNull(writer);
		// The violations and the packs keep the order of the check, the lost terms that of the write.
		writer.WriteStartObject();
		writer.WriteString("report", Kind == EInvoiceReportKind.Conversion ? "conversion" : "validation");
		writer.WriteNumber("version", FormatVersion);
		writer.WriteString("language", EInvoiceRuleTexts.Code(Language));
		writer.WriteString("title", Title);
		writer.WriteBoolean("valid", IsValid);
		// Losslessness is only reported for a conversion.
		if (Kind == EInvoiceReportKind.Conversion)
		{
			writer.WriteBoolean("lossless", LostTerms.Count == 0);
		}
		else
		{
			writer.WriteNull("lossless");
		}
		Text(writer, "syntax", Syntax);
		Text(writer, "profile", Profile);
		writer.WriteNumber("errors", ErrorCount);
		writer.WriteNumber("warnings", WarningCount);
		writer.WriteStartArray("violations");
		foreach (var violation in Violations)
		{
			writer.WriteStartObject();
			writer.WriteString("rule", violation.Rule);
			writer.WriteString("severity", violation.Severity == EInvoiceSeverity.Warning ? "warning" : "error");
			writer.WriteString("text", violation.Text);
			writer.WriteString("message", violation.Message);
			// In the language of the report, the translation of Message.
			writer.WriteString("message_localized", violation.LocalizedMessage);
			writer.WriteEndObject();
		}
		writer.WriteEndArray();
		writer.WriteStartArray("lost_terms");
		for (int i = 0; i < LostTerms.Count; i++)
		{
			var loss = LostTerms[i];
			writer.WriteStartObject();
			writer.WriteString("term", loss.Term);
			writer.WriteString("name", NameOf(loss));
			writer.WriteString("path", loss.Path);
			writer.WriteString("description", loss.Description);
			// The step a conversion lost it in; only a conversion with a read step reports it.
			int readLosses = _readLosses ?? 0;
			if (_readLosses is not null)
			{
				writer.WriteString("step", i < readLosses ? "read" : "write");
			}
			writer.WriteEndObject();
		}
		writer.WriteEndArray();
		writer.WriteStartArray("rule_packs");
		foreach (var id in RulePacks)
		{
			writer.WriteStringValue(id);
		}
		writer.WriteEndArray();
		// The packs that applied on the date but that the licence does not cover.
		writer.WriteStartArray("uncovered_rule_packs");
		foreach (var id in UncoveredRulePacks)
		{
			writer.WriteStringValue(id);
		}
		writer.WriteEndArray();
		Text(writer, "rule_pack_notice", RulePackNotice);
		writer.WriteEndObject();
	}

	/// <summary>The report as JSON text.</summary>
	/// <param name="indented"><see langword="true"/> to indent the text; <see langword="false"/> for one line.</param>
	public string ToJson(bool indented = false)
	{
		using var stream = new MemoryStream();
		using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
		{
			Indented = indented, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
		}))
		{
			WriteTo(writer);
		}
		return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
	}

	/// <summary>The report as indented text in its language, the sections <c>errors</c>, <c>warnings</c> and the losses.</summary>
	public string ToText()
	{
		var text = new StringBuilder();
		text.Append(Title).Append('\n').Append('=', Title.Length).Append("\n\n");
		Line(text, "profile", Profile ?? Label("unknown"));
		if (Syntax is not null)
		{
			Line(text, "syntax", Syntax);
		}
		if (RulePacks.Count > 0)
		{
			Line(text, "rulePacks", string.Join(", ", RulePacks));
		}
		if (RulePackNotice is not null)
		{
			text.Append(RulePackNotice).Append('\n');
		}
		text.Append('\n').Append(Label(IsValid ? "valid" : "invalid")).Append('\n');
		Section(text, "errors", EInvoiceSeverity.Fatal);
		Section(text, "warnings", EInvoiceSeverity.Warning);
		bool conversion = Kind == EInvoiceReportKind.Conversion;
		if (conversion || LostTerms.Count > 0)
		{
			text.Append('\n').Append(Label(conversion ? "lostTerms" : "unreadTerms"))
				.Append(" (").Append(LostTerms.Count.ToString(CultureInfo.InvariantCulture)).Append(")\n");
			text.Append(Label(!conversion ? "unread" : LostTerms.Count == 0 ? "lossless" : "lost")).Append('\n');
			foreach (var loss in LostTerms)
			{
				text.Append("- ").Append(TermLabel(loss)).Append(": ").Append(loss.Path).Append('\n');
			}
		}
		return text.ToString();
	}

	/// <summary>The report as a PDF document composed with <paramref name="options"/>.</summary>
	/// <param name="options">The output options; not <see langword="null"/>.</param>
	/// <returns>The composed document.</returns>
	public Garrarix.Pdf.Layout.ComposedDocument ComposePdf(EInvoiceReportPdfOptions options)
	{
		ArgumentNullException.ThrowIfNull(options);
		return EInvoiceReportPdf.Compose(this, options);
	}

	/// <summary>The report as the bytes of a PDF document (<see cref="ComposePdf"/>).</summary>
	public byte[] ToPdf(EInvoiceReportPdfOptions options) => ComposePdf(options).ToArray();

	internal string Label(string name) => EInvoiceRuleTexts.Label(name, Language);

	internal string TermLabel(EInvoiceTermLoss loss) =>
		loss.Term == "-" ? NameOf(loss) : loss.Term + " " + NameOf(loss);

	/// <summary>
	/// The JSON Schema 2020-12 of the report (<see cref="FormatVersion"/>), the text of
	/// <see cref="SchemaFileName"/>.
	/// </summary>
	public static string GenerateJsonSchema()
	{
		using var stream = new MemoryStream();
		using (var w = new Utf8JsonWriter(stream,
			new JsonWriterOptions { Indented = true, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
		{
			w.WriteStartObject();
			w.WriteString("$schema", "https://json-schema.org/draft/2020-12/schema");
			w.WriteString("title", "E-invoice check and conversion report");
			w.WriteString("description", "The report of an e-invoice check or conversion, written by EInvoiceReport.ToJson, awz_einvoice_report_xml, awz_einvoice_convert_xml_report and the einvoice report command. Generated by EInvoiceReport.GenerateJsonSchema(); do not edit.");
			w.WriteString("type", "object");
			w.WriteStartObject("properties");
			Property(w, "report", "string", "validation for a check, conversion for a conversion.", "validation", "conversion");
			Property(w, "version", "integer", "The version of the format; 1.");
			Property(w, "language", "string", "The language of title and text: en, de or fr.", "en", "de", "fr");
			Property(w, "title", "string", "The title in the language of the report.");
			Property(w, "valid", "boolean", "true when the invoice breaks no rule of severity error.");
			Nullable(w, "lossless", "boolean", "For a conversion, true when the target carries every term of the invoice; null for a check.");
			Nullable(w, "syntax", "string", "The syntax checked or written: cii, ubl or ebinterface; null for a check of the model alone.");
			Nullable(w, "profile", "string", "The identifier of the profile in the profile registry, such as en16931, xrechnung or ro-cius; null when the file names no profile the library knows.");
			Property(w, "errors", "integer", "The number of violations of severity error.");
			Property(w, "warnings", "integer", "The number of violations of severity warning.");
			w.WriteStartObject("violations");
			w.WriteString("description", "The rules the invoice breaks, in the order of the check.");
			w.WriteString("type", "array");
			w.WriteStartObject("items");
			w.WriteString("type", "object");
			w.WriteStartObject("properties");
			Property(w, "rule", "string", "The rule code, such as BR-16 or PEPPOL-EN16931-R003.");
			Property(w, "severity", "string", "error or warning.", "error", "warning");
			Property(w, "text", "string", "What the rule requires, in the language of the report.");
			Property(w, "message", "string", "Where the invoice breaks the rule, in English.");
			Property(w, "message_localized", "string", "Where the invoice breaks the rule, in the language of the report; the same as message in an English report and when the library has no template for the message. Optional: reports written before this field have only message.");
			w.WriteEndObject();
			Required(w, "rule", "severity", "text", "message");
			w.WriteBoolean("additionalProperties", false);
			w.WriteEndObject();
			w.WriteEndObject();
			w.WriteStartObject("lost_terms");
			w.WriteString("description", "The terms of the invoice that a conversion could not write. For a check of a read file, the terms the reader did not read because the model does not hold them; empty for a check of the model alone.");
			w.WriteString("type", "array");
			w.WriteStartObject("items");
			w.WriteString("type", "object");
			w.WriteStartObject("properties");
			Property(w, "term", "string", "The business term or group, such as BT-14 or BG-25, or the term of an extension, such as EXT-FR-FE-180. A hyphen (-) marks an EXTENDED element that the model does not hold and that has no term; its description then names the element and its XML path. When there are more than 100 such elements, the last entry counts the rest.");
			Property(w, "name", "string", "The name of the term in the language of the report, such as Auftragsnummer for BT-14 in German; the English description when the library has no name for the term.");
			Property(w, "path", "string", "The path of the value in the EN 16931 JSON form, such as lines[0].grossPrice; for a term not read, the object it belongs to, such as lines[0].");
			Property(w, "description", "string", "What the term is, in English.");
			Property(w, "step", "string", "The step that lost the term in a conversion with a read step, such as the conversion of an FA(3) or FatturaPA file by einvoice convert: read for an element the read left out (its path then starts with read:), write for a term the target cannot carry. Optional: other reports have no step.", "read", "write");
			w.WriteEndObject();
			Required(w, "term", "name", "path", "description");
			w.WriteBoolean("additionalProperties", false);
			w.WriteEndObject();
			w.WriteEndObject();
			w.WriteStartObject("rule_packs");
			w.WriteString("description", "The identifiers of the rule packs the check used, such as cen-1.3.16.");
			w.WriteString("type", "array");
			w.WriteStartObject("items");
			w.WriteString("type", "string");
			w.WriteEndObject();
			w.WriteEndObject();
			w.WriteStartObject("uncovered_rule_packs");
			w.WriteString("description", "The identifiers of the newer rule packs that would apply on the date but that the licence does not cover; empty when it covers every pack that applies.");
			w.WriteString("type", "array");
			w.WriteStartObject("items");
			w.WriteString("type", "string");
			w.WriteEndObject();
			w.WriteEndObject();
			Nullable(w, "rule_pack_notice", "string", "The sentences about uncovered_rule_packs, in English; null when it is empty.");
			w.WriteEndObject();
			Required(w, "report", "version", "language", "title", "valid", "lossless", "syntax", "profile", "errors", "warnings", "violations", "lost_terms", "rule_packs");
			w.WriteBoolean("additionalProperties", false);
			w.WriteEndObject();
		}
		return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length) + "\n";
	}

	internal static string SyntaxName(EInvoiceSyntax syntax) => syntax switch
	{
		EInvoiceSyntax.Ubl => "ubl",
		EInvoiceSyntax.EbInterface => "ebinterface",
		_ => "cii",
	};

	private void Line(StringBuilder text, string label, string value)
		=> text.Append(Label(label)).Append(": ").Append(value).Append('\n');

	private void Section(StringBuilder text, string label, EInvoiceSeverity severity)
	{
		var entries = Violations.Where(v => v.Severity == severity).ToList();
		text.Append('\n').Append(Label(label)).Append(" (").Append(entries.Count.ToString(CultureInfo.InvariantCulture)).Append(")\n");
		if (entries.Count == 0)
		{
			text.Append(Label("none")).Append('\n');
			return;
		}
		foreach (var violation in entries)
		{
			text.Append("- [").Append(violation.Rule).Append("] ").Append(violation.Text).Append('\n');
			if (!string.Equals(violation.Text, violation.LocalizedMessage, StringComparison.Ordinal))
			{
				text.Append("  ").Append(Label("details")).Append(": ").Append(violation.LocalizedMessage).Append('\n');
			}
		}
	}

	private static void Text(Utf8JsonWriter writer, string name, string? value)
	{
		if (value is null)
		{
			writer.WriteNull(name);
			return;
		}
		writer.WriteString(name, value);
	}

	private static void Property(Utf8JsonWriter w, string name, string type, string description, params string[] values)
	{
		w.WriteStartObject(name);
		w.WriteString("description", description);
		w.WriteString("type", type);
		if (values.Length != 0)
		{
			w.WriteStartArray("enum");
			foreach (var value in values)
			{
				w.WriteStringValue(value);
			}
			w.WriteEndArray();
		}
		w.WriteEndObject();
	}

	private static void Nullable(Utf8JsonWriter w, string name, string type, string description)
	{
		w.WriteStartObject(name);
		w.WriteString("description", description);
		w.WriteStartArray("type");
		w.WriteStringValue(type);
		w.WriteStringValue("null");
		w.WriteEndArray();
		w.WriteEndObject();
	}

	private static void Required(Utf8JsonWriter w, params string[] names)
	{
		w.WriteStartArray("required");
		foreach (var name in names)
		{
			w.WriteStringValue(name);
		}
		w.WriteEndArray();
	}
}
