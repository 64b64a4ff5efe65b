namespace Garrarix.Pdf.EInvoice;

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// JSON for an invoice status message: reading it, writing it and the JSON Schema of the form. The
/// message is the same one the Peppol Invoice Response, the Italian CDAR, the SDI notification, the
/// Peppol Message Level Response, the Spanish status message and the Croatian e-reporting go through;
/// the syntax is carried in the form's syntax member. Properties are camelCase, with the StatusCode,
/// MessageId, EndpointId, TransmissionId, FileName and EffectiveDate of Peppol, CDAR and SDI.
///
/// ListId carries a code list, such as OPStatusReason or OPStatusAction. Code list entries not
/// listed there are accepted and carried over.
///
/// Reading follows JSON Schema 2020-12: unknown properties are ignored, property names are
/// case-sensitive, and a bad document is reported in full, with the path of every problem, rather
/// than one problem at a time. The status message for a client is one object; as what the library
/// persists or posts, it is wrapped in an envelope: { "syntax": "peppol-invoice-response",
/// "kind": null, "message": { ... } }. Reading accepts both.
/// </summary>
public static partial class InvoiceStatusJson
{
    /// <summary>The file name GenerateJsonSchema gives the schema when it writes to a file.</summary>
    public const string SchemaFileName = "invoice-status-1.schema.json";

    private const string DatePattern = "^[0-9]{4}-[0-9]{2}-[0-9]{2}$";
    private const string DateTimePattern = "^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}([.][0-9]+)?(Z|[+-][0-9]{2}:[0-9]{2})$";

    private static readonly InvoiceStatus[] Statuses = Enum.GetValues<InvoiceStatus>();
    private static readonly InvoiceStatusSyntax[] Syntaxes = Enum.GetValues<InvoiceStatusSyntax>();

    /// <summary>The shape DateTimeOffset reads besides an ISO 8601 time with its offset.</summary>
    [GeneratedRegex(DateTimePattern, RegexOptions.CultureInvariant)]
    private static partial Regex DateTimeRegex();

    #region Writing

    /// <summary>
    /// Writes the message a client reads: one object, no envelope, properties in a fixed order.
    /// </summary>
    public static void Write(InvoiceStatusMessage message, Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(writer);

        writer.WriteStartObject();
        writer.WriteString("status", StatusName(message.Status));
        Str(writer, "statusCode", message.StatusCode);
        Str(writer, "messageId", message.MessageId);
        if (message.IssuedAt is { } issuedAt)
            writer.WriteString("issuedAt", issuedAt);
        Str(writer, "invoiceNumber", message.InvoiceNumber);
        Date(writer, "invoiceIssueDate", message.InvoiceIssueDate);
        Str(writer, "invoiceTypeCode", message.InvoiceTypeCode);
        Str(writer, "transmissionId", message.TransmissionId);
        Str(writer, "fileName", message.FileName);
        Party(writer, "sender", message.Sender);
        Party(writer, "receiver", message.Receiver);
        Party(writer, "invoiceIssuer", message.InvoiceIssuer);
        Party(writer, "invoiceRecipient", message.InvoiceRecipient);
        Date(writer, "effectiveDate", message.EffectiveDate);
        if (message.Reasons.Count > 0)
        {
            writer.WriteStartArray("reasons");
            foreach (var reason in message.Reasons)
            {
                writer.WriteStartObject();
                Str(writer, "code", reason.Code);
                Str(writer, "text", reason.Text);
                Str(writer, "listId", reason.ListId);
                Str(writer, "field", reason.Field);
                Str(writer, "value", reason.Value);
                Str(writer, "suggestion", reason.Suggestion);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        if (message.Amounts.Count > 0)
        {
            writer.WriteStartArray("amounts");
            foreach (var amount in message.Amounts)
            {
                writer.WriteStartObject();
                writer.WriteNumber("amount", amount.Amount);
                writer.WriteString("currency", amount.Currency);
                if (amount.VatRate is { } vatRate) writer.WriteNumber("vatRate", vatRate);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        Str(writer, "note", message.Note);
        writer.WriteEndObject();
    }

    /// <summary>The message as JSON: one object, no envelope.</summary>
    public static string ToJson(InvoiceStatusMessage message, bool indented = false)
    {
        ArgumentNullException.ThrowIfNull(message);
        return Text(writer => Write(message, writer), indented);
    }

    /// <summary>
    /// The form as JSON, wrapped in the envelope the library persists and posts: syntax says how to
    /// write the message as XML, kind folds Transmission.Kind in.
    /// </summary>
    public static string ToJson(InvoiceStatusDocument document, bool indented = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Text(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("syntax", SyntaxName(document.Syntax));
            writer.WriteString("kind", document.Kind);
            writer.WritePropertyName("message");
            Write(document.Message, writer);
            writer.WriteEndObject();
        }, indented);
    }

    #endregion

    #region Reading

    /// <summary>
    /// Reads the message from JSON: one object, or an envelope ({ "message": { ... } }), as
    /// velbevio_einvoice_status_read and the library's own queries return. Fails with InvoiceJsonException whose Problems
    /// name every schema violation by its path.
    /// </summary>
    public static InvoiceStatusMessage Read(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        }
        catch (JsonException exception)
        {
            throw new InvoiceJsonException("The status message is not valid JSON: " + exception.Message, exception);
        }

        using (document) return Read(document.RootElement);
    }

    /// <summary>
    /// Reads the message from JSON: one object, or an envelope whose message carries it. Fails with
    /// InvoiceJsonException whose Problems name every schema violation by its path.
    /// </summary>
    public static InvoiceStatusMessage Read(JsonElement json)
    {
        var errors = new List<InvoiceJsonError>();
        var location = "$";

        if (json.ValueKind == JsonValueKind.Object && !json.TryGetProperty("status", out _) && json.TryGetProperty("message", out var inner))
        {
            json = inner;
            location = "$.message";
        }

        var message = new Reader(errors).Message(json, location);
        if (errors.Count > 0 || message is null)
        {
            throw new InvoiceJsonException(errors);
        }

        return message;
    }

    private sealed class Reader
    {
        private readonly List<InvoiceJsonError> errors;

        public Reader(List<InvoiceJsonError> errors) => this.errors = errors;

        public InvoiceStatusMessage? Message(JsonElement o, string p)
        {
            if (o.ValueKind != JsonValueKind.Object)
            {
                errors.Add(new InvoiceJsonError(p, "must be an object."));
                return null;
            }

            InvoiceStatus? status = null;
            if (!o.TryGetProperty("status", out var statusElement) || statusElement.ValueKind == JsonValueKind.Null)
            {
                errors.Add(new InvoiceJsonError(p + ".status", "is required."));
            }
            else if (statusElement.ValueKind != JsonValueKind.String || !TryStatus(statusElement.GetString(), out var value))
            {
                errors.Add(new InvoiceJsonError(p + ".status", "must be one of " + string.Join(", ", Statuses.Select(InvoiceStatusJson.StatusName)) + "."));
            }
            else
            {
                status = value;
            }

            var message = new InvoiceStatusMessage
            {
                Status = status ?? default,
                StatusCode = Str(o, p, "statusCode"),
                MessageId = Str(o, p, "messageId"),
                IssuedAt = Time(o, p, "issuedAt"),
                InvoiceNumber = Str(o, p, "invoiceNumber"),
                InvoiceIssueDate = Date(o, p, "invoiceIssueDate"),
                InvoiceTypeCode = Str(o, p, "invoiceTypeCode"),
                TransmissionId = Str(o, p, "transmissionId"),
                FileName = Str(o, p, "fileName"),
                Sender = Party(o, p, "sender"),
                Receiver = Party(o, p, "receiver"),
                InvoiceIssuer = Party(o, p, "invoiceIssuer"),
                InvoiceRecipient = Party(o, p, "invoiceRecipient"),
                EffectiveDate = Date(o, p, "effectiveDate"),
                Reasons = List(o, p, "reasons", (r, at) => new InvoiceStatusReason(Str(r, at, "code"), Str(r, at, "text"), Str(r, at, "listId"))
                {
                    Field = Str(r, at, "field"),
                    Value = Str(r, at, "value"),
                    Suggestion = Str(r, at, "suggestion"),
                }),
                Amounts = List(o, p, "amounts", (a, at) =>
                {
                    var amount = Number(a, at, "amount");
                    var currency = Str(a, at, "currency");
                    if (amount is null) errors.Add(new InvoiceJsonError(at + ".amount", "is required."));
                    if (currency is null) errors.Add(new InvoiceJsonError(at + ".currency", "is required."));
                    if (amount is null || currency is null) return null;

                    return new InvoiceStatusAmount(
                        amount.Value,
                        currency,
                        Number(a, at, "vatRate"));
                }),
                Note = Str(o, p, "note"),
            };

            return status is null ? null : message;
        }

        private static bool TryStatus(string? name, out InvoiceStatus status)
        {
            foreach (var candidate in Statuses)
                if (string.Equals(StatusName(candidate), name, StringComparison.OrdinalIgnoreCase))
                {
                    status = candidate;
                    return true;
                }

            status = default;
            return false;
        }

        private bool TryGet(JsonElement o, string p, string name, JsonValueKind kind, string what, out JsonElement value)
        {
            if (!o.TryGetProperty(name, out value) || value.ValueKind == JsonValueKind.Null) return false;

            if (value.ValueKind != kind)
            {
                errors.Add(new InvoiceJsonError(p + "." + name, "must be " + what + "."));
                return false;
            }

            return true;
        }

        private string? Str(JsonElement o, string p, string name) =>
            TryGet(o, p, name, JsonValueKind.String, "a string", out var value) ? value.GetString() : null;

        private decimal? Number(JsonElement o, string p, string name)
        {
            if (!TryGet(o, p, name, JsonValueKind.Number, "a number", out var value)) return null;

            if (value.TryGetDecimal(out var number))
                return number;

            errors.Add(new InvoiceJsonError(p + "." + name, "is out of range."));
            return null;
        }

        private DateOnly? Date(JsonElement o, string p, string name)
        {
            var text = Str(o, p, name);
            if (text is null) return null;

            if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date;

            errors.Add(new InvoiceJsonError(p + "." + name, "must be a date as yyyy-MM-dd."));
            return null;
        }

        private DateTimeOffset? Time(JsonElement o, string p, string name)
        {
            if (!TryGet(o, p, name, JsonValueKind.String, "a string", out var value)) return null;

            var text = value.GetString();
            if (text is not null && DateTimeRegex().IsMatch(text) && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                return time;

            errors.Add(new InvoiceJsonError(p + "." + name, "must be an ISO 8601 time with its offset, such as 2026-11-09T10:15:00+01:00."));
            return null;
        }

        private InvoiceStatusParty? Party(JsonElement o, string p, string name)
        {
            if (!TryGet(o, p, name, JsonValueKind.Object, "an object", out var party)) return null;

            var at = p + "." + name;

            ElectronicAddress? endpoint = null;
            if (TryGet(party, at, "electronicAddress", JsonValueKind.Object, "an object", out var e))
            {
                var value = Str(e, at + ".electronicAddress", "value");
                var scheme = Str(e, at + ".electronicAddress", "scheme");
                if (value is null || scheme is null)
                    errors.Add(new InvoiceJsonError(at + ".electronicAddress", "needs value and scheme."));
                else
                    endpoint = new ElectronicAddress(value, scheme);
            }

            PartyIdentifier? identifier = null;
            if (TryGet(party, at, "identifier", JsonValueKind.Object, "an object", out var i))
            {
                var value = Str(i, at + ".identifier", "value");
                if (value is null)
                    errors.Add(new InvoiceJsonError(at + ".identifier", "needs a value."));
                else
                    identifier = new PartyIdentifier(value, Str(i, at + ".identifier", "scheme"));
            }

            Contact? contact = null;
            if (TryGet(party, at, "contact", JsonValueKind.Object, "an object", out var c))
                contact = new Contact(Str(c, at + ".contact", "name"), Str(c, at + ".contact", "phone"), Str(c, at + ".contact", "email"));

            return new InvoiceStatusParty(Str(party, at, "name"))
            {
                EndpointId = endpoint,
                Identifier = identifier,
                Contact = contact,
            };
        }

        private List<T> List<T>(JsonElement o, string p, string name, Func<JsonElement, string, T?> item)
            where T : class
        {
            var list = new List<T>();
            if (!TryGet(o, p, name, JsonValueKind.Array, "an array", out var value)) return list;

            var index = 0;
            foreach (var element in value.EnumerateArray())
            {
                var at = $"{p}.{name}[{index++}]";
                if (element.ValueKind != JsonValueKind.Object)
                {
                    errors.Add(new InvoiceJsonError(at, "must be an object."));
                    continue;
                }

                var parsed = item(element, at);
                if (parsed is not null) list.Add(parsed);
            }

            return list;
        }
    }

    #endregion

    #region Names

    /// <summary>The name a status message syntax has in JSON, and what Enabled.Syntaxes names it as.</summary>
    public static string SyntaxName(InvoiceStatusSyntax syntax) => syntax switch
    {
        InvoiceStatusSyntax.PeppolInvoiceResponse => "peppol-invoice-response",
        InvoiceStatusSyntax.Cdar => "cdar",
        InvoiceStatusSyntax.SdiNotification => "sdi",
        InvoiceStatusSyntax.PeppolMessageLevelResponse => "peppol-mlr",
        InvoiceStatusSyntax.SpainUbl => "spain-ubl",
        InvoiceStatusSyntax.CroatiaEReporting => "croatia-ereporting",
        _ => throw new ArgumentOutOfRangeException(nameof(syntax), syntax, "Unknown invoice status syntax."),
    };

    /// <summary>Parses SyntaxName, to read it from a table.</summary>
    public static bool TryParseSyntax([NotNullWhen(true)] string? name, out InvoiceStatusSyntax syntax)
    {
        var normalized = name?.Trim();
        foreach (var candidate in Syntaxes)
            if (string.Equals(SyntaxName(candidate), normalized, StringComparison.OrdinalIgnoreCase))
            {
                syntax = candidate;
                return true;
            }

        syntax = default;
        return false;
    }

    /// <summary>The name an InvoiceStatus has in JSON: camelCase.</summary>
    public static string StatusName(InvoiceStatus status)
    {
        var name = status.ToString();
        return name[..1].ToLowerInvariant() + name[1..];
    }

    #endregion

    #region Schema

    /// <summary>
    /// The JSON Schema (2020-12) of the form ToJson writes: one object, no envelope. Emitted by this
    /// library, not maintained by hand, so it cannot drift apart; a test regenerates it and checks it
    /// against the checked-in copy, and a test compares this list with InvoiceStatus so a new status
    /// cannot ship with a stale schema.
    /// </summary>
    public static string GenerateJsonSchema()
    {
        return Text(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("$schema", "https://json-schema.org/draft/2020-12/schema");
            writer.WriteString("title", "Invoice status message");
            writer.WriteString("description",
                "An invoice status message (Peppol Invoice Response, CDAR, SDI notification, Peppol Message Level Response, Spanish status message or Croatian e-reporting) in one form, as InvoiceStatusJson, velbevio_einvoice_status_read and velbevio_einvoice_status_write write and read it. The Spanish syntax spain-ubl is a preview: its XML can change until the AEAT publishes its final specification. Generated by InvoiceStatusJson.GenerateJsonSchema(); do not edit. Unknown properties are ignored; property names are case-sensitive.");
            writer.WriteString("type", "object");

            writer.WriteStartObject("properties");

            writer.WriteStartObject("status");
            writer.WriteString("description", "The status of the invoice in its life cycle.");
            writer.WriteString("type", "string");
            writer.WriteStartArray("enum");
            foreach (var status in Statuses) writer.WriteStringValue(StatusName(status));
            writer.WriteEndArray();
            writer.WriteEndObject();

            Property(writer, "statusCode", "string", "The code of the status in its syntax, such as RE, 210, EC02 or NS.");
            Property(writer, "messageId", "string", "The identifier of this message. Peppol requires it.");
            Property(writer, "issuedAt", "string", "When the message was issued: an ISO 8601 time with its offset, such as 2026-11-09T10:15:00+01:00. Peppol and CDAR require it.", DateTimePattern);
            Property(writer, "invoiceNumber", "string", "The number of the invoice (BT-1).");
            Property(writer, "invoiceIssueDate", "string", "The issue date of the invoice (BT-2), as yyyy-MM-dd.", DatePattern);
            Property(writer, "invoiceTypeCode", "string", "The type code of the invoice (BT-3), such as 380. Peppol requires it.");
            Property(writer, "transmissionId", "string", "The identifier of the transmission: the SDI identifier, or the message a Peppol Message Level Response answers.");
            Property(writer, "fileName", "string", "The name of the transmitted file (SDI NomeFile).");
            Ref(writer, "sender", "The party that sends this message.");
            Ref(writer, "receiver", "The party that receives this message.");
            Ref(writer, "invoiceIssuer", "The party that issued the invoice.");
            Ref(writer, "invoiceRecipient", "The party the invoice was addressed to, when a third party answers for it.");
            Property(writer, "effectiveDate", "string", "The date the status takes effect, such as the payment date, as yyyy-MM-dd.", DatePattern);

            writer.WriteStartObject("reasons");
            writer.WriteString("description", "The reasons and requested actions, in their order.");
            writer.WriteString("type", "array");
            writer.WriteStartObject("items");
            writer.WriteString("type", "object");
            writer.WriteStartObject("properties");
            Property(writer, "code", "string", "The reason or action code, such as REF.");
            Property(writer, "text", "string", "The reason as text.");
            Property(writer, "listId", "string", "The code list of code, such as OPStatusReason or OPStatusAction.");
            Property(writer, "field", "string", "The field the reason is about, such as BT-13.");
            Property(writer, "value", "string", "The value the sender expects in field.");
            Property(writer, "suggestion", "string", "A suggestion to fix the problem (SDI Suggerimento).");
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();

            writer.WriteStartObject("amounts");
            writer.WriteString("description", "The amounts, such as the amount collected per VAT rate.");
            writer.WriteString("type", "array");
            writer.WriteStartObject("items");
            writer.WriteString("type", "object");
            writer.WriteStartObject("properties");
            Property(writer, "amount", "number", "The amount.");
            Property(writer, "currency", "string", "The ISO 4217 currency code.");
            Property(writer, "vatRate", "number", "The VAT rate in percent the amount belongs to.");
            writer.WriteEndObject();
            Required(writer, "amount", "currency");
            writer.WriteEndObject();
            writer.WriteEndObject();

            Property(writer, "note", "string", "A free-text note.");

            writer.WriteEndObject();
            Required(writer, "status");

            writer.WriteStartObject("$defs");

            writer.WriteStartObject("party");
            writer.WriteString("type", "object");
            writer.WriteStartObject("properties");
            Property(writer, "name", "string", "The name.");
            writer.WriteStartObject("electronicAddress");
            writer.WriteString("description", "The electronic address (Peppol EndpointID).");
            writer.WriteString("type", "object");
            writer.WriteStartObject("properties");
            Property(writer, "value", "string", "The address.");
            Property(writer, "scheme", "string", "The scheme, such as 0088 or 9930.");
            writer.WriteEndObject();
            Required(writer, "value", "scheme");
            writer.WriteEndObject();
            writer.WriteStartObject("identifier");
            writer.WriteString("description", "The identifier, such as a SIREN with scheme 0002.");
            writer.WriteString("type", "object");
            writer.WriteStartObject("properties");
            Property(writer, "value", "string", "The identifier.");
            Property(writer, "scheme", "string", "The scheme.");
            writer.WriteEndObject();
            Required(writer, "value");
            writer.WriteEndObject();
            writer.WriteStartObject("contact");
            writer.WriteString("description", "The contact of the party.");
            writer.WriteString("type", "object");
            writer.WriteStartObject("properties");
            Property(writer, "name", "string", "The name of the contact.");
            Property(writer, "phone", "string", "The telephone number.");
            Property(writer, "email", "string", "The e-mail address.");
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();

            writer.WriteEndObject();
        }, indented: true) + "\n";
    }

    private static void Property(Utf8JsonWriter w, string name, string type, string description, string? pattern = null)
    {
        w.WriteStartObject(name);
        w.WriteString("description", description);
        w.WriteString("type", type);
        if (pattern is not null) w.WriteString("pattern", pattern);
        w.WriteEndObject();
    }

    private static void Ref(Utf8JsonWriter w, string name, string description)
    {
        w.WriteStartObject(name);
        w.WriteString("description", description);
        w.WriteString("$ref", "#/$defs/party");
        w.WriteEndObject();
    }

    private static void Required(Utf8JsonWriter w, params string[] names)
    {
        w.WriteStartArray("required");
        foreach (var name in names) w.WriteStringValue(name);
        w.WriteEndArray();
    }

    #endregion

    #region Writing plumbing

    private static string Text(Action<Utf8JsonWriter> write, bool indented)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = indented,
            NewLine = "\n",
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            write(writer);
        }

        return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
    }

    private static void Str(Utf8JsonWriter w, string name, string? value) { if (value is not null) w.WriteString(name, value); }

    private static void Date(Utf8JsonWriter w, string name, DateOnly? value) { if (value is { } date) w.WriteString(name, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }

    private static void Party(Utf8JsonWriter w, string name, InvoiceStatusParty? party)
    {
        if (party is null) return;

        w.WriteStartObject(name);
        Str(w, "name", party.Name);
        if (party.EndpointId is { } endpoint)
        {
            w.WriteStartObject("electronicAddress");
            w.WriteString("value", endpoint.Value);
            w.WriteString("scheme", endpoint.Scheme);
            w.WriteEndObject();
        }

        if (party.Identifier is { } identifier)
        {
            w.WriteStartObject("identifier");
            w.WriteString("value", identifier.Value);
            Str(w, "scheme", identifier.Scheme);
            w.WriteEndObject();
        }

        if (party.Contact is { } contact)
        {
            w.WriteStartObject("contact");
            Str(w, "name", contact.Name);
            Str(w, "phone", contact.Phone);
            Str(w, "email", contact.Email);
            w.WriteEndObject();
        }

        w.WriteEndObject();
    }

    #endregion
}
