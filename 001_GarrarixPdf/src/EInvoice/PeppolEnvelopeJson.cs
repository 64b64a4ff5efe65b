using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Garrarix.Pdf.EInvoice;

/// <summary>The Peppol Business Message Envelope as JSON, and its schema.</summary>
/// <remarks>
/// Property names are camelCase and case-sensitive, unknown properties are ignored, and dates are
/// ISO 8601 with the offset.
/// </remarks>
public static partial class PeppolEnvelopeJson
{
    /// <summary>The file name of the schema, in the package and next to the program.</summary>
    public const string SchemaFileName = "peppol-envelope-1.schema.json";

    /// <summary>The format version a form from this library claims.</summary>
    public const int FormatVersion = 1;

    /// <summary>Dates as ISO 8601 with the offset, as in the PEPPOL SBDH and the schema.</summary>
    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}([.][0-9]+)?(Z|[+-][0-9]{2}:[0-9]{2})$", RegexOptions.CultureInvariant)]
    private static partial Regex DateTimeRegex();

    private const string DateTimePattern = @"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}([.][0-9]+)?(Z|[+-][0-9]{2}:[0-9]{2})$";

    // The header.

    /// <summary>Writes the header as the JSON object of the schema, in camelCase, in the parser's order.</summary>
    public static void Write(PeppolEnvelope envelope, Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(writer);

        writer.WriteStartObject();
        writer.WriteString("headerVersion", envelope.HeaderVersion);
        writer.WriteString("sender", envelope.Sender.ToString());
        writer.WriteString("receiver", envelope.Receiver.ToString());
        writer.WriteString("standard", envelope.Standard);
        writer.WriteString("typeVersion", envelope.TypeVersion);
        writer.WriteString("type", envelope.Type);
        writer.WriteString("instanceId", envelope.InstanceId);
        writer.WriteString("createdAt", envelope.CreatedAt.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture));
        writer.WriteString("documentTypeId", envelope.DocumentTypeId);
        writer.WriteString("documentTypeScheme", envelope.DocumentTypeScheme);
        writer.WriteString("processId", envelope.ProcessId);
        writer.WriteString("processScheme", envelope.ProcessScheme);
        writer.WriteString("countryC1", envelope.CountryC1);
        if (envelope.MlsTo is { } mlsTo) { writer.WriteString("mlsTo", mlsTo.ToString()); }
        if (envelope.MlsType is { } mlsType) { writer.WriteString("mlsType", mlsType); }
        if (envelope.Attributes.Count > 0)
        {
            writer.WriteStartArray("attributes");
            foreach (var scope in envelope.Attributes)
            {
                writer.WriteStartObject();
                writer.WriteString("key", scope.Key);
                if (scope.Value is { } value) { writer.WriteString("value", value); }
                if (scope.Scheme is { } scheme) { writer.WriteString("scheme", scheme); }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

    /// <summary>The header as a JSON object, indented when asked.</summary>
    public static string ToJson(PeppolEnvelope envelope, bool indented = false)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return Text(w => Write(envelope, w), indented);
    }

    // Answers.

    /// <summary>An envelope read, with its payload when there is one.</summary>
    public static string ToJson(PeppolEnvelopedDocument document, EInvoiceReportLanguage language, bool indented = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Text(w =>
        {
            w.WriteStartObject();
            w.WriteString("result", "envelope-read");
            w.WriteNumber("version", FormatVersion);
            w.WriteString("language", EInvoiceRuleTexts.Code(language));
            w.WriteBoolean("valid", document.IsValid);
            w.WritePropertyName("envelope");
            Write(document.Envelope, w);
            if (document.Content is { } content)
            {
                w.WriteStartObject("content");
                w.WriteString("kind", KindName(content.Kind));
                w.WriteString("mimeType", content.MimeType);
                if (content.Encoding is { } encoding) { w.WriteString("encoding", encoding); }
                w.WriteBase64String("data", content.Data.Span);
                w.WriteEndObject();
            }
            else
            {
                w.WriteString("payload", System.Text.Encoding.UTF8.GetString(document.Payload.Span));
            }
            Violations(w, document.Violations, language);
            w.WriteEndObject();
        }, indented);
    }

    /// <summary>A check, with the verdicts on what was written.</summary>
    public static string CheckToJson(IReadOnlyList<EInvoiceRuleViolation> violations, EInvoiceReportLanguage language, bool indented = false)
    {
        ArgumentNullException.ThrowIfNull(violations);
        return Text(w =>
        {
            w.WriteStartObject();
            w.WriteString("result", "envelope-check");
            w.WriteNumber("version", FormatVersion);
            w.WriteString("language", EInvoiceRuleTexts.Code(language));
            w.WriteBoolean("valid", violations.All(v => v.Severity != EInvoiceSeverity.Fatal));
            Violations(w, violations, language);
            w.WriteEndObject();
        }, indented);
    }

    /// <summary>A participant identifier, with the verdicts on it.</summary>
    public static string ParticipantToJson(PeppolParticipantId id, EInvoiceReportLanguage language, bool indented = false)
    {
        ArgumentNullException.ThrowIfNull(id);
        var normalized = id.Normalize();
        var violations = normalized.Check();
        return Text(w =>
        {
            w.WriteStartObject();
            w.WriteString("result", "participant-check");
            w.WriteNumber("version", FormatVersion);
            w.WriteString("language", EInvoiceRuleTexts.Code(language));
            w.WriteBoolean("valid", violations.All(v => v.Severity != EInvoiceSeverity.Fatal));
            w.WriteString("id", normalized.ToString());
            w.WriteString("scheme", normalized.Scheme);
            w.WriteString("value", normalized.Value);
            w.WriteString("uri", normalized.ToUri());
            Violations(w, violations, language);
            w.WriteEndObject();
        }, indented);
    }

    /// <summary>Reads a header, taken as an envelope or under an envelope property (for the answers).</summary>
    /// <exception cref="InvoiceJsonException">The text is not valid JSON, or it is not an envelope.</exception>
    public static PeppolEnvelope Read(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        using var document = Parse(json, "envelope");
        var root = document.RootElement;
        var p = "$";
        if (root.ValueKind == JsonValueKind.Object && !root.TryGetProperty("sender", out _) && root.TryGetProperty("envelope", out var inner))
        {
            root = inner;
            p = "$.envelope";
        }
        var errors = new List<InvoiceJsonError>();
        var r = new Reader(errors);
        var result = r.Envelope(root, p);
        return errors.Count <= 0 && result is not null ? result : throw new InvoiceJsonException(errors);
    }

    /// <summary>Reads a payload description.</summary>
    /// <remarks>Its kind, media type, encoding, and the data it belongs with.</remarks>
    /// <exception cref="InvoiceJsonException">The text is not valid JSON, or the description is wrong.</exception>
    public static PeppolEnvelopeContent ReadContent(string json, ReadOnlyMemory<byte> data)
    {
        ArgumentNullException.ThrowIfNull(json);
        using var document = Parse(json, "payload description");
        var root = document.RootElement;
        var errors = new List<InvoiceJsonError>();
        var r = new Reader(errors);
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvoiceJsonException([new InvoiceJsonError("$", "must be an object.")]);
        }
        var kindName = r.Required(root, "$", "kind");
        var mimeType = r.Required(root, "$", "mimeType");
        var encoding = r.Str(root, "$", "encoding");
        var kind = kindName switch { "binary" => (PeppolEnvelopeContentKind?)PeppolEnvelopeContentKind.Binary, "text" => (PeppolEnvelopeContentKind?)PeppolEnvelopeContentKind.Text, _ => null };
        if (kindName is not null && kind is null)
        {
            errors.Add(new InvoiceJsonError("$.kind", "must be binary or text."));
        }
        if (kind == PeppolEnvelopeContentKind.Text && !System.Text.Unicode.Utf8.IsValid(data.Span))
        {
            errors.Add(new InvoiceJsonError("$.kind", "text needs UTF-8 data."));
        }
        return errors.Count <= 0 && kind is { } k && mimeType is not null
            ? new PeppolEnvelopeContent(k, mimeType, data) { Encoding = k == PeppolEnvelopeContentKind.Binary ? encoding : null }
            : throw new InvoiceJsonException(errors);
    }

    /// <summary>The JSON schema of the format, as JSON text (Draft 2020-12).</summary>
    public static string GenerateJsonSchema()
    {
        return Text(w =>
        {
            w.WriteStartObject();
            w.WriteString("$schema", "https://json-schema.org/draft/2020-12/schema");
            w.WriteString("title", "Peppol Business Message Envelope");
            w.WriteString("description", "The Peppol Business Message Envelope (SBDH 2.0.2) in one form, as PeppolEnvelopeJson, awz_einvoice_envelope_create and awz_einvoice_envelope_write write and read it. Generated by PeppolEnvelopeJson.GenerateJsonSchema(); do not edit. Unknown properties are ignored; property names are case-sensitive.");
            w.WriteString("type", "object");
            w.WriteStartObject("properties");
            Property(w, "headerVersion", "The version of the header; 1.0 when left out.");
            Property(w, "sender", "The participant that sends the document (C1), as scheme:value, such as 9930:DE123456789.");
            Property(w, "receiver", "The participant that receives the document (C4), as scheme:value, such as 0208:0477472701.");
            Property(w, "standard", "The namespace of the root element of the document.");
            Property(w, "typeVersion", "The version of the syntax, such as 2.1 for UBL or D16B for CII.");
            Property(w, "type", "The local name of the root element of the document, such as Invoice.");
            Property(w, "instanceId", "The identifier of this envelope; a UUID is recommended.");
            Property(w, "createdAt", "When the envelope was created: an ISO 8601 time with its offset, such as 2026-11-09T10:30:00+00:00.", DateTimePattern);
            Property(w, "documentTypeId", "The Peppol document type identifier (scope DOCUMENTID).");
            Property(w, "documentTypeScheme", "The scheme of documentTypeId: busdox-docid-qns (when left out) or peppol-doctype-wildcard.");
            Property(w, "processId", "The Peppol process identifier (scope PROCESSID).");
            Property(w, "processScheme", "The scheme of processId; cenbii-procid-ubl when left out.");
            Property(w, "countryC1", "The ISO 3166-1 alpha-2 code of the country of the original sender (scope COUNTRY_C1), such as BE.");
            Property(w, "mlsTo", "The participant that receives the Message Level Status (scope MLS_TO), as scheme:value.");
            w.WriteStartObject("mlsType");
            w.WriteString("description", "Which Message Level Status messages the sender asks for (scope MLS_TYPE).");
            w.WriteString("type", "string");
            w.WriteStartArray("enum");
            w.WriteStringValue("ALWAYS_SEND");
            w.WriteStringValue("FAILURE_ONLY");
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteStartObject("attributes");
            w.WriteString("description", "The additional attributes (further Scope elements), in their order.");
            w.WriteString("type", "array");
            w.WriteStartObject("items");
            w.WriteString("type", "object");
            w.WriteStartObject("properties");
            Property(w, "key", "The key (Type); case-sensitive, unique, and not a reserved key.");
            Property(w, "value", "The value (InstanceIdentifier).");
            Property(w, "scheme", "The scheme of the value (Identifier).");
            w.WriteEndObject();
            Required(w, "key");
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteEndObject();
            Required(w, "sender", "receiver", "standard", "typeVersion", "type", "instanceId", "createdAt", "documentTypeId", "processId", "countryC1");
            w.WriteEndObject();
        }, indented: true) + "\n";
    }

    // Reading.

    private sealed class Reader
    {
        private readonly List<InvoiceJsonError> _errors;

        public Reader(List<InvoiceJsonError> errors) => _errors = errors;

        public PeppolEnvelope? Envelope(JsonElement o, string p)
        {
            if (o.ValueKind != JsonValueKind.Object) { _errors.Add(new InvoiceJsonError(p, "must be an object.")); return null; }
            var sender = Participant(o, p, "sender", true);
            var receiver = Participant(o, p, "receiver", true);
            var standard = Required(o, p, "standard");
            var typeVersion = Required(o, p, "typeVersion");
            var type = Required(o, p, "type");
            var instanceId = Required(o, p, "instanceId");
            var createdAt = Time(o, p, "createdAt");
            var documentTypeId = Required(o, p, "documentTypeId");
            var processId = Required(o, p, "processId");
            var countryC1 = Required(o, p, "countryC1");
            var mlsTo = Participant(o, p, "mlsTo", false);
            var attributes = Attributes(o, p);
            return sender is null || receiver is null || standard is null || typeVersion is null || type is null || instanceId is null || createdAt is null || documentTypeId is null || processId is null || countryC1 is null ? null : new PeppolEnvelope
            {
                HeaderVersion = Str(o, p, "headerVersion") ?? "1.0",
                Sender = sender,
                Receiver = receiver,
                Standard = standard,
                TypeVersion = typeVersion,
                Type = type,
                InstanceId = instanceId,
                CreatedAt = createdAt.Value,
                DocumentTypeId = documentTypeId,
                DocumentTypeScheme = Str(o, p, "documentTypeScheme") ?? "busdox-docid-qns",
                ProcessId = processId,
                ProcessScheme = Str(o, p, "processScheme") ?? "cenbii-procid-ubl",
                CountryC1 = countryC1,
                MlsTo = mlsTo,
                MlsType = Str(o, p, "mlsType"),
                Attributes = attributes,
            };
        }

        public string? Str(JsonElement o, string p, string name)
        {
            if (!o.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) { return null; }
            if (v.ValueKind != JsonValueKind.String) { _errors.Add(new InvoiceJsonError(p + "." + name, "must be a string.")); return null; }
            return v.GetString();
        }

        public string? Required(JsonElement o, string p, string name)
        {
            var present = o.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null;
            var value = Str(o, p, name);
            if (!present) { _errors.Add(new InvoiceJsonError(p + "." + name, "is required.")); }
            return value;
        }

        private PeppolParticipantId? Participant(JsonElement o, string p, string name, bool required)
        {
            var text = required ? Required(o, p, name) : Str(o, p, name);
            if (text is null) { return null; }
            if (PeppolParticipantId.TryParse(text, out var id)) { return id; }
            _errors.Add(new InvoiceJsonError(p + "." + name, "must be a participant identifier as scheme:value, such as 0208:0477472701."));
            return null;
        }

        private DateTimeOffset? Time(JsonElement o, string p, string name)
        {
            var text = Required(o, p, name);
            if (text is null) { return null; }
            if (DateTimeRegex().IsMatch(text) && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)) { return result; }
            _errors.Add(new InvoiceJsonError(p + "." + name, "must be an ISO 8601 time with its offset, such as 2026-11-09T10:30:00+00:00."));
            return null;
        }

        private List<PeppolEnvelopeScope> Attributes(JsonElement o, string p)
        {
            var result = new List<PeppolEnvelopeScope>();
            if (!o.TryGetProperty("attributes", out var arr) || arr.ValueKind == JsonValueKind.Null) { return result; }
            if (arr.ValueKind != JsonValueKind.Array) { _errors.Add(new InvoiceJsonError(p + ".attributes", "must be an array.")); return result; }
            var i = 0;
            foreach (var item in arr.EnumerateArray())
            {
                var q = $"{p}.attributes[{i++}]";
                if (item.ValueKind != JsonValueKind.Object) { _errors.Add(new InvoiceJsonError(q, "must be an object.")); continue; }
                var key = Required(item, q, "key");
                if (key is null) { continue; }
                result.Add(new PeppolEnvelopeScope(key, Str(item, q, "value")) { Scheme = Str(item, q, "scheme") });
            }
            return result;
        }
    }

    // Helpers.

    private static string KindName(PeppolEnvelopeContentKind kind) => kind == PeppolEnvelopeContentKind.Text ? "text" : "binary";

    private static JsonDocument Parse(string json, string what)
    {
        try
        {
            return JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        }
        catch (JsonException ex)
        {
            throw new InvoiceJsonException("The " + what + " is not valid JSON: " + ex.Message, ex);
        }
    }

    private static void Violations(Utf8JsonWriter w, IReadOnlyList<EInvoiceRuleViolation> violations, EInvoiceReportLanguage language)
    {
        w.WriteNumber("errors", violations.Count(v => v.Severity == EInvoiceSeverity.Fatal));
        w.WriteNumber("warnings", violations.Count(v => v.Severity == EInvoiceSeverity.Warning));
        w.WriteStartArray("violations");
        foreach (var violation in violations)
        {
            w.WriteStartObject();
            w.WriteString("rule", violation.Rule);
            w.WriteString("severity", violation.Severity == EInvoiceSeverity.Warning ? "warning" : "error");
            w.WriteString("text", EInvoiceRuleTexts.Get(violation.Rule, language) ?? violation.Message);
            w.WriteString("message", violation.Message);
            w.WriteString("message_localized", EInvoiceRuleTexts.GetMessage(violation.Message, language) ?? violation.Message);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    private static void Property(Utf8JsonWriter w, string name, string description, string? pattern = null)
    {
        w.WriteStartObject(name);
        w.WriteString("description", description);
        w.WriteString("type", "string");
        if (pattern is not null) { w.WriteString("pattern", pattern); }
        w.WriteEndObject();
    }

    private static void Required(Utf8JsonWriter w, params string[] names)
    {
        w.WriteStartArray("required");
        foreach (var name in names) { w.WriteStringValue(name); }
        w.WriteEndArray();
    }

    private static string Text(Action<Utf8JsonWriter> write, bool indented)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = indented, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            write(w);
        }
        return System.Text.Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
    }
}
