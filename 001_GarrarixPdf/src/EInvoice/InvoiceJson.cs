using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Reads and writes an invoice as JSON. A number sent as a string, such as "1250.00", is read as that
/// number; a text sent as a number, such as a numeric invoice number, is read as that text. Numbers
/// that carry thousand separators are not. Unknown properties are ignored.
/// </summary>
public static class InvoiceJson
{
    /// <summary>
    /// The template property of an AXT template that names an invoice file to read.
    /// </summary>
    public const string TemplatePropertyName = "einvoice";

    /// <summary>
    /// The property naming the profile of the invoice. Optional.
    /// </summary>
    public const string ProfilePropertyName = "profile";

    const string DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK";

    /// <summary>The file name of the JSON Schema that <see cref="GenerateJsonSchema"/> generates.</summary>
    public const string SchemaFileName = "einvoice-1.schema.json";

    /// <summary>The definition the JSON Schema names the root by.</summary>
    internal const string FormRootType = "invoice";

    /// <summary>The id the <c>profile</c> property of an invoice object names, or <see langword="null"/> when it is left out.</summary>
    public static string? ReadProfileId(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        using var document = JsonDocument.Parse(json);
        return ReadProfileId(document.RootElement);
    }

    /// <inheritdoc cref="ReadProfileId(string)"/>
    public static string? ReadProfileId(JsonElement json)
    {
        if (TryReadProfileId(json, string.Empty, out var id, out var error)) return id;
        throw new InvoiceJsonException([error]);
    }

    /// <inheritdoc cref="ReadProfileId(string)"/>
    public static string? ReadProfileId(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return ReadProfileId(ToElement(json));
    }

    internal static bool TryReadProfileId(JsonElement json, string path, out string? id,
        [NotNullWhen(false)] out InvoiceJsonError? error)
    {
        id = null;
        error = null;
        if (json.ValueKind != JsonValueKind.Object)
        {
            error = new InvoiceJsonError(path.Length == 0 ? "$" : path, "The invoice is a JSON object.");
            return false;
        }
        if (!json.TryGetProperty(ProfilePropertyName, out var value) ||
            value.ValueKind == JsonValueKind.Null) return true;

        var at = path.Length == 0 ? ProfilePropertyName : path + "." + ProfilePropertyName;
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            error = new InvoiceJsonError(at,
                "The profile is the identifier of an e-invoice profile as a non-blank string, " +
                "such as \"xrechnung\" or \"zugferd:en16931\".");
            return false;
        }
        id = value.GetString()!.Trim();
        return true;
    }

    /// <inheritdoc cref="Read(JsonElement)"/>
    public static Invoice Read(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        using var document = JsonDocument.Parse(json);
        return Read(document.RootElement);
    }

    /// <summary>Reads an invoice from a JSON object.</summary>
    /// <exception cref="InvoiceJsonException">
    /// The JSON is not an invoice; the exception carries every error. A property the invoice does not use is
    /// ignored.
    /// </exception>
    public static Invoice Read(JsonElement json)
    {
        if (TryRead(json, string.Empty, out var invoice, out var errors)) return invoice;
        throw new InvoiceJsonException(errors);
    }

    /// <inheritdoc cref="Read(JsonElement)"/>
    public static Invoice Read(JsonNode json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return Read(ToElement(json));
    }

    /// <summary>Reads an invoice, or reports why it cannot, without throwing for a read failure.</summary>
    public static bool TryRead(JsonElement json, [NotNullWhen(true)] out Invoice? invoice,
        out IReadOnlyList<InvoiceJsonError> errors) => TryRead(json, string.Empty, out invoice, out errors);

    internal static bool TryRead(JsonElement json, string path,
        [NotNullWhen(true)] out Invoice? invoice, out IReadOnlyList<InvoiceJsonError> errors)
    {
        var reader = new Reader();
        invoice = reader.Invoice(json, path);
        errors = reader.Errors.ToArray();
        if (reader.Errors.Count > 0) invoice = null;
        return invoice is not null;
    }

    /// <summary>The node copied to an element, so it can be read like parsed JSON.</summary>
    internal static JsonElement ToElement(JsonNode node)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer)) node.WriteTo(writer);
        using var document = JsonDocument.Parse(buffer.WrittenMemory);
        return document.RootElement.Clone();
    }

    /// <summary>Whether the document has the top level properties that identify it as an invoice.</summary>
    /// <remarks>
    /// True when the document is an object with <c>number</c>, <c>seller</c>, <c>buyer</c> and
    /// <c>lines</c>.
    /// </remarks>
    internal static bool LooksLikeInvoice(JsonElement json) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty("number", out _)
        && json.TryGetProperty("seller", out _) && json.TryGetProperty("buyer", out _) && json.TryGetProperty("lines", out _);

    /// <summary>
    /// The JSON Schema of the JSON form, built from the definitions that describe the properties the
    /// reader reads and the writer writes.
    /// </summary>
    /// <returns>The schema as indented JSON text; <see cref="SchemaFileName"/> names its file.</returns>
    public static string GenerateJsonSchema()
    {
        using var bytes = new MemoryStream();
        using (var writer = new Utf8JsonWriter(bytes, new JsonWriterOptions
        {
            Indented = true,
            NewLine = "\n",
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        })) SchemaWriter.Write(writer);
        return System.Text.Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length) + "\n";
    }

    /// <summary>
    /// The properties of <paramref name="type"/> in the JSON Schema, in the order of the JSON Schema,
    /// and whether it also reads a plain text in their place; <see langword="null"/> for a definition
    /// that is not in <see cref="GenerateJsonSchema"/>.
    /// </summary>
    internal static IReadOnlyList<(string Name, string Type)>? FormProperties(string type, out bool orText)
    {
        if (SchemaWriter.Shapes.TryGetValue(type, out var shape))
        {
            orText = shape.OrText;
            return shape.Properties;
        }
        orText = false;
        return null;
    }

    /// <summary>The JSON Schema type and description of a property of a definition, or <see langword="null"/> when it has none.</summary>
    internal static (string Type, string Description)? FormProperty(string type, string name) =>
        SchemaWriter.Descriptions.TryGetValue((type, name), out var description) ? description : null;

    /// <summary>Writes the invoice as a JSON object.</summary>
    public static void Write(Invoice invoice, Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(writer);
        new Writer(writer).Invoice(invoice);
    }

    /// <inheritdoc cref="Write(Invoice, Utf8JsonWriter)"/>
    public static string ToJson(Invoice invoice, bool indented = false)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        using var bytes = new MemoryStream();
        using (var writer = new Utf8JsonWriter(bytes, new JsonWriterOptions
        {
            Indented = indented,
            NewLine = "\n",
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        })) Write(invoice, writer);
        return System.Text.Encoding.UTF8.GetString(bytes.GetBuffer(), 0, (int)bytes.Length);
    }

    sealed class Reader
    {
        const int MaxQuoted = 64;
        public List<InvoiceJsonError> Errors { get; } = [];

        static string Child(string path, string name) => path.Length == 0 ? name : path + "." + name;

        void Error(string path, string message) => Errors.Add(new InvoiceJsonError(path, message));

        void Missing(string path, string term) => Error(path, term + " is missing.");

        /// <summary>The element when the object has the name and the value is not <see langword="null"/>, else <see langword="false"/>.</summary>
        static bool Has(JsonElement obj, string name, out JsonElement value) =>
            obj.TryGetProperty(name, out value) && value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);

        /// <summary>The element as an object, so a nested error says where it is, not only that it is there.</summary>
        bool IsObject(JsonElement value, string path)
        {
            if (value.ValueKind == JsonValueKind.Object) return true;
            Error(path, "must be an object, not " + Kind(value) + ".");
            return false;
        }

        /// <summary>The text in an error, capped, so one value cannot fill a console's page.</summary>
        static string Quote(string value) =>
            value.Length > MaxQuoted ? $"'{value[..MaxQuoted]}…' ({value.Length} characters)" : "'" + value + "'";

        /// <summary>What an element is: an array, a string, a number, a Boolean, an object or null.</summary>
        static string Kind(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.Array => "an array",
            JsonValueKind.String => "a string",
            JsonValueKind.Number => "a number",
            JsonValueKind.True or JsonValueKind.False => "a Boolean",
            JsonValueKind.Object => "an object",
            _ => "null",
        };

        /// <summary>The property as text; a number is read as its text, so <c>"number": 1002</c> is the text 1002.</summary>
        string? Str(JsonElement obj, string path, string name, string? required = null)
        {
            var at = Child(path, name);
            if (!Has(obj, name, out var value))
            {
                if (required is not null) Missing(at, required);
                return null;
            }
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    var text = value.GetString();
                    if (required is not null && string.IsNullOrWhiteSpace(text)) Error(at, required + " is empty.");
                    return text;

                // A text the sender wrote as a number is the text of that number.
                case JsonValueKind.Number:
                    return value.GetRawText();

                default:
                    Error(at, "must be a string, not " + Kind(value) + ".");
                    return null;
            }
        }

        /// <summary>The property as a decimal; a number is exact, and a string with a point, optional sign and whitespace; locale words are refused.</summary>
        decimal? Dec(JsonElement obj, string path, string name, string? required = null)
        {
            var at = Child(path, name);
            if (!Has(obj, name, out var value))
            {
                if (required is not null) Missing(at, required);
                return null;
            }
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)) return number;

            const NumberStyles vatInvoiceNumbers = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
            if (value.ValueKind == JsonValueKind.String &&
                decimal.TryParse(value.GetString(), vatInvoiceNumbers, CultureInfo.InvariantCulture, out number)) return number;

            const string vatFormat = "must be a decimal number, such as 120.50, not ";
            Error(at, vatFormat + (value.ValueKind == JsonValueKind.String ? Quote(value.GetString()!) : Kind(value)) + ".");
            return null;
        }

        /// <summary>The property as a date in the form <c>yyyy-MM-dd</c>, such as <c>2026-10-31</c>.</summary>
        DateOnly? Date(JsonElement obj, string path, string name, string? required = null)
        {
            var at = Child(path, name);
            if (!Has(obj, name, out var value))
            {
                if (required is not null) Missing(at, required);
                return null;
            }
            if (value.ValueKind == JsonValueKind.String &&
                DateOnly.TryParseExact(value.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return date;

            Error(at, "must be a date in the form yyyy-MM-dd, such as 2026-10-31, not " +
                (value.ValueKind == JsonValueKind.String ? Quote(value.GetString()!) : Kind(value)) + ".");
            return null;
        }

        /// <summary>The property as a time in the form <c>HH:mm:ss</c> or <c>HH:mm</c>, such as <c>14:30:00</c>.</summary>
        TimeOnly? Time(JsonElement obj, string path, string name)
        {
            if (!Has(obj, name, out var value)) return null;
            if (value.ValueKind == JsonValueKind.String && TimeOnly.TryParseExact(
                value.GetString(), ["HH:mm:ss", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) return time;

            Error(Child(path, name), "must be a time in the form HH:mm:ss, such as 14:30:00, not " +
                (value.ValueKind == JsonValueKind.String ? Quote(value.GetString()!) : Kind(value)) + ".");
            return null;
        }

        /// <summary>One element of a list of texts: a string, or a number read as its text.</summary>
        string? TextItem(JsonElement value, string path)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String when !string.IsNullOrWhiteSpace(value.GetString()):
                    return value.GetString();

                case JsonValueKind.Number:
                    return value.GetRawText();
            }
            Error(path, "must be a text that is not blank, not " + Kind(value) + ".");
            return null;
        }

        /// <summary>One cash discount of a list; the end date is required, the figures are optional.</summary>
        CashDiscount? CashDiscount(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var endDate = Date(o, p, "endDate", "The cash discount end date (BT-170)");
            var percent = Dec(o, p, "percent");
            var amount = Dec(o, p, "amount");
            return endDate is { } d ? new CashDiscount(d, percent, amount) : null;
        }

        /// <summary>One third party charge of a list; the amount is required,
        /// the description is optional.</summary>
        ThirdPartyCharge? ThirdPartyCharge(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var amount = Dec(o, p, "amount",
                "The amount of the charge collected for a third party (BT-179)");
            var description = Str(o, p, "description");
            return amount is { } a ? new ThirdPartyCharge(a, description) : null;
        }

        /// <summary>One late payment interest of a list; the start date is required,
        /// the figures are optional.</summary>
        LatePaymentInterest? LateInterest(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var startDate = Date(o, p, "startDate", "The late payment interest start date (BT-181)");
            var yearly = Dec(o, p, "yearlyPercent");
            var amount = Dec(o, p, "amount");
            return startDate is { } d ? new LatePaymentInterest(d, yearly, amount) : null;
        }

        /// <summary>The property as a Boolean; only true and false are read.</summary>
        bool? Bool(JsonElement obj, string path, string name, string? required = null)
        {
            var at = Child(path, name);
            if (!Has(obj, name, out var value))
            {
                if (required is not null) Missing(at, required);
                return null;
            }
            if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) return value.GetBoolean();

            Error(at, "must be true or false, not " + Kind(value) + ".");
            return null;
        }

        /// <summary>The property as an enumeration member: its number, or its member name in any case.</summary>
        /// <remarks>The number is the code of the syntaxes; the name is the member name of the type.</remarks>
        TEnum? Code<TEnum>(JsonElement obj, string path, string name, Func<int, TEnum?> fromNumber,
            string? required = null) where TEnum : struct, Enum
        {
            var at = Child(path, name);
            if (!Has(obj, name, out var value))
            {
                if (required is not null) Missing(at, required);
                return null;
            }
            int? number = value.ValueKind is JsonValueKind.String or JsonValueKind.Number && TryNumber(value, out var parsed)
                ? parsed : null;
            if (number is { } n && fromNumber(n) is { } code) return code;

            if (value.ValueKind == JsonValueKind.String && number is null &&
                Enum.TryParse<TEnum>(value.GetString(), ignoreCase: true, out var member) && Enum.IsDefined(member)) return member;

            Error(at, $"is not a {typeof(TEnum).Name} code: {Quote(value.GetRawText())}.");
            return null;
        }

        /// <summary>Whether <paramref name="value"/> is an integer number, as a JSON number or a string of digits.</summary>
        static bool TryNumber(JsonElement value, out int number) =>
            value.ValueKind == JsonValueKind.Number ? value.TryGetInt32(out number) :
            int.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out number);

        /// <summary>Reads the property when present; a missing or null property is an empty list; one that is not an array is an error.</summary>
        List<T> List<T>(JsonElement obj, string path, string name, Func<JsonElement, string, T?> item) where T : class
        {
            var list = new List<T>();
            var at = Child(path, name);
            if (!Has(obj, name, out var value)) return list;
            if (value.ValueKind != JsonValueKind.Array)
            {
                Error(at, "must be an array, not " + Kind(value) + ".");
                return list;
            }
            var i = 0;
            foreach (var element in value.EnumerateArray())
            {
                if (item(element, $"{at}[{i}]") is { } read) list.Add(read);
                i++;
            }
            return list;
        }

        /// <summary>Reads an object property with <paramref name="read"/>; missing or null is <see langword="null"/>, non-object is an error.</summary>
        T? Obj<T>(JsonElement obj, string path, string name, Func<JsonElement, string, T?> read, string? required = null) where T : class
        {
            var at = Child(path, name);
            if (!Has(obj, name, out var value))
            {
                if (required is not null) Missing(at, required);
                return null;
            }
            return IsObject(value, at) ? read(value, at) : null;
        }

        /// <summary>An identifier or reference; accepted as a plain string or an object with <c>value</c> and <c>scheme</c> properties.</summary>
        (string Value, string? Scheme)? Id(JsonElement obj, string path, string name, string? required)
        {
            var at = Child(path, name);
            if (!Has(obj, name, out var value)) return null;
            if (value.ValueKind is JsonValueKind.String or JsonValueKind.Number) return (Str(obj, path, name, required)!, null);

            if (!IsObject(value, at)) return null;
            var text = Str(value, at, "value", required);
            var scheme = Str(value, at, "scheme");
            return text is not null ? (text, scheme) : null;
        }

        PartyIdentifier? PartyId(JsonElement obj, string path, string name, string? required) =>
            Id(obj, path, name, required) is { } id ? new PartyIdentifier(id.Value, id.Scheme) : null;

        PartyIdentifier? ListedId(JsonElement item, string at, string term)
        {
            switch (item.ValueKind)
            {
                case JsonValueKind.String when !string.IsNullOrWhiteSpace(item.GetString()):
                    return new PartyIdentifier(item.GetString()!, null);

                case JsonValueKind.String:
                    Error(at, term + " is empty.");
                    return null;

                case JsonValueKind.Number:
                    return new PartyIdentifier(item.GetRawText(), null);

                default:
                    return IsObject(item, at) && Str(item, at, "value", term) is { } text
                        ? new PartyIdentifier(text, Str(item, at, "scheme"))
                        : null;
            }
        }

        ObjectIdentifier? ObjectId(JsonElement obj, string path, string name, string? required) =>
            Id(obj, path, name, required) is { } id ? new ObjectIdentifier(id.Value, id.Scheme) : null;

        public Invoice? Invoice(JsonElement json, string path)
        {
            if (!IsObject(json, path.Length == 0 ? "$" : path)) return null;

            var number = Str(json, path, "number", "The invoice number (BT-1)");
            var issueDate = Date(json, path, "issueDate", "The issue date (BT-2)");
            var typeCode = Code<InvoiceTypeCode>(json, path, "typeCode",
                n => n is > 0 and < 1000 ? (InvoiceTypeCode)n : null);
            var currency = Str(json, path, "currency");
            var taxCurrency = Str(json, path, "taxCurrency");
            var vatInTax = Dec(json, path, "vatTotalInTaxCurrency");
            var taxPointDate = Date(json, path, "taxPointDate");
            var taxPointDateCode = Code<TaxPointDateCode>(json, path, "taxPointDateCode",
                n => Enum.IsDefined((TaxPointDateCode)n) ? (TaxPointDateCode)n : null);
            var dueDate = Date(json, path, "dueDate");
            var period = Obj(json, path, "period", Period);
            var seller = Obj(json, path, "seller", (o, p) => Party(o, p, "seller", "BT-27"),
                "The seller (BG-4)");
            var buyer = Obj(json, path, "buyer", (o, p) => Party(o, p, "buyer", "BT-44"),
                "The buyer (BG-7)");
            var lines = List(json, path, "lines", Line);
            if (Has(json, "lines", out var linesValue) && linesValue.ValueKind == JsonValueKind.Array && linesValue.GetArrayLength() == 0)
                Error(Child(path, "lines"), "An invoice has at least one invoice line (BG-25, rule BR-16).");
            else if (!Has(json, "lines", out _) && lines.Count == 0)
                Missing(Child(path, "lines"), "The invoice lines (BG-25)");

            var invoice = new Invoice
            {
                Number = number ?? string.Empty,
                IssueDate = issueDate ?? default,
                IssueTime = Time(json, path, "issueTime"),
                Edition = Code<En16931Edition>(json, path, "edition", n => n switch
                {
                    2017 => En16931Edition.V2017,
                    2026 => En16931Edition.V2026,
                    _ => null,
                }) ?? default,
                TaxCurrencyExchangeRate = Dec(json, path, "taxCurrencyExchangeRate"),
                AdditionalPurchaseOrderReferences = List(json, path, "additionalPurchaseOrderReferences",
                    TextItem),
                AdditionalPaymentTerms = List(json, path, "additionalPaymentTerms", TextItem),
                CashDiscounts = List(json, path, "cashDiscounts", CashDiscount),
                LateInterests = List(json, path, "lateInterests", LateInterest),
                ThirdPartyCharges = List(json, path, "thirdPartyCharges", ThirdPartyCharge),
                AdditionalBuyerReferences = List(json, path, "additionalBuyerReferences",
                    TextItem),
                AdditionalReceivingAdviceReferences = List(json, path,
                    "additionalReceivingAdviceReferences", TextItem),
                AdditionalDespatchAdviceReferences = List(json, path,
                    "additionalDespatchAdviceReferences", TextItem),
                TypeCode = typeCode ?? InvoiceTypeCode.Commercial,
                Currency = currency ?? "EUR",
                TaxCurrency = taxCurrency,
                VatTotalInTaxCurrency = vatInTax,
                TaxPointDate = taxPointDate,
                TaxPointDateCode = taxPointDateCode,
                DueDate = dueDate,
                BuyerReference = Str(json, path, "buyerReference"),
                ProjectReference = Str(json, path, "projectReference"),
                ContractReference = Str(json, path, "contractReference"),
                PurchaseOrderReference = Str(json, path, "purchaseOrderReference"),
                SalesOrderReference = Str(json, path, "salesOrderReference"),
                ReceivingAdviceReference = Str(json, path, "receivingAdviceReference"),
                DespatchAdviceReference = Str(json, path, "despatchAdviceReference"),
                TenderOrLotReference = Str(json, path, "tenderOrLotReference"),
                InvoicedObject = ObjectId(json, path, "invoicedObject", "The invoiced object identifier (BT-18)"),
                SupportingDocuments = List(json, path, "supportingDocuments", SupportingDocument),
                BuyerAccountingReference = Str(json, path, "buyerAccountingReference"),
                PaymentTerms = Str(json, path, "paymentTerms"),
                Notes = List(json, path, "notes", Note),
                BusinessProcess = Str(json, path, "businessProcess"),
                SpecificationId = Str(json, path, "specificationId"),
                PrecedingInvoices = List(json, path, "precedingInvoices", Preceding),
                Seller = seller,
                Buyer = buyer,
                Payee = Obj(json, path, "payee", Payee),
                SellerTaxRepresentative = Obj(json, path, "sellerTaxRepresentative", TaxRepresentative),
                DeliverTo = Obj(json, path, "deliverTo", DeliverTo),
                DeliveryDate = Date(json, path, "deliveryDate"),
                Period = period,
                Payment = Obj(json, path, "payment", Payment),
                AllowancesAndCharges = List(json, path, "allowancesAndCharges", AllowanceCharge),
                PrepaidAmount = Dec(json, path, "prepaidAmount") ?? 0,
                RoundingAmount = Dec(json, path, "roundingAmount") ?? 0,
                FinancialAdjustments = List(json, path, "financialAdjustments", FinancialAdjustment),
                Italy = Obj(json, path, "italy", Italy),
                Poland = Obj(json, path, "poland", Poland),
                Lines = lines,
            };
            return Errors.Count == 0 ? invoice : null;
        }

        InvoicePeriod? Period(JsonElement o, string p) =>
            new(Date(o, p, "start"), Date(o, p, "end"));

        FinancialAdjustment? FinancialAdjustment(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var reason = Str(o, p, "reason", "The reason of the financial adjustment (ZUGFeRD 2.5 EXTENDED)");
            var amount = Dec(o, p, "amount", "The amount of the financial adjustment (ZUGFeRD 2.5 EXTENDED)");
            return reason is not null && amount is not null ? new FinancialAdjustment(reason, amount.Value) : null;
        }

        InvoiceNote? Note(JsonElement o, string p)
        {
            if (o.ValueKind == JsonValueKind.String) return new InvoiceNote(o.GetString()!, null);

            if (!IsObject(o, p)) return null;
            var text = Str(o, p, "text", "The note text (BT-22)");
            return text is not null ? new InvoiceNote(text, Str(o, p, "subjectCode")) : null;
        }

        PrecedingInvoice? Preceding(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var number = Str(o, p, "number", "The preceding invoice number (BT-25)");
            var date = Date(o, p, "issueDate");
            var code = Code<InvoiceTypeCode>(o, p, "typeCode", n => n is > 0 and < 1000 ? (InvoiceTypeCode)n : null);
            return number is not null ? new PrecedingInvoice(number, date) { TypeCode = code } : null;
        }

        SupportingDocument? SupportingDocument(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var reference = Str(o, p, "reference", "The supporting document reference (BT-122)");
            var document = new SupportingDocument
            {
                Reference = reference ?? string.Empty,
                Description = Str(o, p, "description"),
                ExternalLocation = Str(o, p, "externalLocation"),
                Attachment = Obj(o, p, "attachment", Attachment),
            };
            return reference is not null ? document : null;
        }

        SupportingAttachment? Attachment(JsonElement o, string p)
        {
            var content = Str(o, p, "content", "The attached document (BT-125) as Base64");
            var mimeType = Str(o, p, "mimeCode", "The MIME code of the attached document (BT-125-1)");
            var fileName = Str(o, p, "fileName", "The file name of the attached document (BT-125-2)");
            if (content is null || mimeType is null || fileName is null) return null;
            try { return new SupportingAttachment(Convert.FromBase64String(content), mimeType, fileName); }
            catch (FormatException) { Error(Child(p, "content"), "is not Base64."); return null; }
        }

        Party? Party(JsonElement o, string p, string role, string nameTerm)
        {
            var name = Str(o, p, "name", $"The {role}'s name ({nameTerm})");
            var party = new Party
            {
                Name = name ?? string.Empty,
                TradingName = Str(o, p, "tradingName"),
                Identifier = PartyId(o, p, "identifier", $"The {role} identifier"),
                AdditionalIdentifiers = List(o, p, "additionalIdentifiers", (e, at) => ListedId(e, at, $"The further {role} identifier")),
                LegalRegistrationId = PartyId(o, p, "legalRegistrationId", $"The {role} legal registration identifier"),
                VatId = Str(o, p, "vatId"),
                TaxNumber = Str(o, p, "taxNumber"),
                AdditionalLegalInfo = Str(o, p, "additionalLegalInfo"),
                ElectronicAddress = Obj(o, p, "electronicAddress", (e, at) =>
                {
                    var value = Str(e, at, "value", $"The {role}'s electronic address");
                    var scheme = Str(e, at, "scheme", $"The scheme of the {role}'s electronic address");
                    return value is not null && scheme is not null ? new ElectronicAddress(value, scheme) : null;
                }),
                Address = Obj(o, p, "address", (a, at) => Address(a, at, $"The {role}'s country code")),
                Contact = Obj(o, p, "contact", (c, at) => new Contact(
                    Str(c, at, "name"), Str(c, at, "phone"), Str(c, at, "email"))),
            };
            return name is not null ? party : null;
        }

        InvoiceLineSeller LineSeller(JsonElement o, string p) => new()
        {
            Name = Str(o, p, "name"),
            Identifier = PartyId(o, p, "identifier", "The line vendor identifier"),
            LegalRegistrationId = PartyId(o, p, "legalRegistrationId", "The line vendor legal registration identifier"),
            VatId = Str(o, p, "vatId"),
            Address = Obj(o, p, "address", (a, at) => Address(a, at, "The line vendor's country code")),
        };

        PostalAddress? Address(JsonElement o, string p, string countryTerm)
        {
            var countryCode = Str(o, p, "countryCode", $"{countryTerm} (ISO 3166-1 alpha-2)");
            var address = new PostalAddress
            {
                CountryCode = countryCode ?? string.Empty,
                Line1 = Str(o, p, "line1"),
                Line2 = Str(o, p, "line2"),
                Line3 = Str(o, p, "line3"),
                City = Str(o, p, "city"),
                PostCode = Str(o, p, "postCode"),
                CountrySubdivision = Str(o, p, "countrySubdivision"),
            };
            return countryCode is not null ? address : null;
        }

        Payee? Payee(JsonElement o, string p)
        {
            var name = Str(o, p, "name", "The payee name (BT-59)");
            var payee = new Payee
            {
                Name = name ?? string.Empty,
                Identifier = PartyId(o, p, "identifier", "The payee identifier (BT-60)"),
                LegalRegistrationId = PartyId(o, p, "legalRegistrationId", "The payee legal registration identifier (BT-61)"),
            };
            return name is not null ? payee : null;
        }

        TaxRepresentative? TaxRepresentative(JsonElement o, string p)
        {
            var name = Str(o, p, "name", "The tax representative's name (BT-62)");
            var vatId = Str(o, p, "vatId", "The tax representative's VAT identifier (BT-63)");
            var address = Obj(o, p, "address", (a, at) => Address(a, at, "The tax representative's country code (BT-69)"),
                "The tax representative's address (BG-12)");
            return name is not null && vatId is not null ? new TaxRepresentative(name, vatId, address) : null;
        }

        DeliveryParty? DeliverTo(JsonElement o, string p) =>
            new()
            {
                Name = Str(o, p, "name"),
                LocationId = PartyId(o, p, "locationId", "The deliver-to location identifier (BT-71)"),
                Address = Obj(o, p, "address", (a, at) => Address(a, at, "The deliver-to country code (BT-80)")),
            };

        PaymentInstructions? Payment(JsonElement o, string p)
        {
            var code = Code<PaymentMeansCode>(o, p, "meansCode",
                    n => n is > 0 and < 100 ? (PaymentMeansCode)n : null,
                    "The payment means code (BT-81)");
            var payment = new PaymentInstructions(code ?? PaymentMeansCode.NotDefined)
            {
                MeansText = Str(o, p, "meansText"),
                RemittanceInformation = Str(o, p, "remittanceInformation"),
                CreditTransfers = List(o, p, "creditTransfers", (t, at) =>
                {
                    if (!IsObject(t, at)) return null;
                    var accountId = Str(t, at, "accountId", "The payment account identifier (BT-84), such as an IBAN");
                    var accountName = Str(t, at, "accountName");
                    var provider = Str(t, at, "serviceProviderId");
                    return accountId is not null ? new CreditTransfer(PaymentInstructions.Compact(accountId), accountName,
                        provider is null ? null : PaymentInstructions.Compact(provider)) : null;
                }),
                DirectDebit = Obj(o, p, "directDebit", (d, at) =>
                {
                    var debitedAccountId = Str(d, at, "debitedAccountId");
                    var debtorServiceProviderId = Str(d, at, "debtorServiceProviderId");
                    return new DirectDebit(Str(d, at, "mandateReference"), Str(d, at, "creditorId"),
                        debitedAccountId is null ? null : PaymentInstructions.Compact(debitedAccountId))
                    {
                        DebitedAccountName = Str(d, at, "debitedAccountName"),
                        DebtorServiceProviderId = debtorServiceProviderId is null ?
                            null : PaymentInstructions.Compact(debtorServiceProviderId),
                    };
                }),
                Card = Obj(o, p, "card", (c, at) =>
                {
                    var accountNumber = Str(c, at, "accountNumber", "The payment card number (BT-87)");
                    var card = new PaymentCard(accountNumber ?? string.Empty, Str(c, at, "holderName"))
                    {
                        Network = Str(c, at, "network"),
                    };
                    return accountNumber is not null ? card : null;
                }),
            };
            return code is not null ? payment : null;
        }

        /// <summary>A VAT category; the category is required, the rate is required for S, L, M and B,
        /// zero when left out for the other categories and none for O, unless it is optional.</summary>
        VatCategory? Vat(JsonElement o, string p, string categoryTerm, string rateTerm,
            bool rateOptional = false)
        {
            var categoryPath = p;
            if (!IsObject(o, categoryPath)) return null;

            VatCategoryCode? category = null;
            var categoryText = Str(o, categoryPath, "category", $"The VAT category code ({categoryTerm})");
            if (categoryText is not null)
            {
                if (VatCategories.TryParse(categoryText, out var code)) category = code;
                else if (Enum.TryParse(categoryText, ignoreCase: true, out code) && Enum.IsDefined(code))
                    category = code;
                else Error(Child(categoryPath, "category"), $"'{categoryText}' is not a VAT category: use S, Z, E, AE, K, G, O, L, M or B.");
            }

            var rate = Dec(o, categoryPath, "rate");
            if (category is not { } known) return null;
            if (rate is null && !rateOptional)
                switch (known)
                {
                    case VatCategoryCode.StandardRate:
                        Missing(Child(categoryPath, "rate"), $"The VAT rate ({rateTerm}) of category {VatCategories.ToLetter(known)}");
                        return null;
                    case VatCategoryCode.OutsideScope:
                        break;
                    default:
                        if (VatCategories.ToLetter(known) is "L" or "M" or "B")
                        {
                            Missing(Child(categoryPath, "rate"), $"The VAT rate ({rateTerm}) of category {VatCategories.ToLetter(known)}");
                            return null;
                        }
                        rate = 0;
                        break;
                }
            return new VatCategory(known, rate)
            {
                ExemptionReason = Str(o, categoryPath, "exemptionReason"),
                ExemptionReasonCode = Str(o, categoryPath, "exemptionReasonCode"),
            };
        }

        AllowanceCharge? AllowanceCharge(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var charge = Bool(o, p, "isCharge", "isCharge (true for a charge, BG-21; false for an allowance, BG-20)");
            var isCharge = charge ?? default;
            var amount = Dec(o, p, "amount", isCharge ? "The charge amount (BT-99)" : "The allowance amount (BT-92)");
            var vat = Obj(o, p, "vat", (v, at) => Vat(v, at, isCharge ? "BT-102" : "BT-95", isCharge ? "BT-103" : "BT-96"),
                isCharge ? "The charge VAT category (BT-102)" : "The allowance VAT category (BT-95)");
            var item = new AllowanceCharge(isCharge, amount ?? default, vat!)
            {
                BaseAmount = Dec(o, p, "baseAmount"),
                Percentage = Dec(o, p, "percentage"),
                Reason = Str(o, p, "reason"),
                ReasonCode = Str(o, p, "reasonCode"),
            };
            return charge is not null && amount is not null && vat is not null ? item : null;
        }

        LineAllowanceCharge? LineAllowanceCharge(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var charge = Bool(o, p, "isCharge", "isCharge (true for a line charge, BG-28; false for a line allowance, BG-27)");
            var isCharge = charge ?? default;
            var amount = Dec(o, p, "amount", isCharge ? "The line charge amount (BT-141)" : "The line allowance amount (BT-136)");
            var item = new LineAllowanceCharge(isCharge, amount ?? default)
            {
                BaseAmount = Dec(o, p, "baseAmount"),
                Percentage = Dec(o, p, "percentage"),
                Reason = Str(o, p, "reason"),
                ReasonCode = Str(o, p, "reasonCode"),
            };
            return charge is not null && amount is not null ? item : null;
        }

        /// <summary>Reads one invoice line.</summary>
        InvoiceLine? Line(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var name = Str(o, p, "name", "The item name (BT-153)");
            var quantity = Dec(o, p, "quantity", "The invoiced quantity (BT-129)");
            var unit = Str(o, p, "unitCode", "The unit of measure code (BT-130), such as HUR or C62");
            var price = Dec(o, p, "netPrice", "The item net price (BT-146)");
            var subtype = Code<InvoiceLineSubtype>(o, p, "subtype", _ => null); // a group or information line, EXTENDED
            var counted = subtype is null || subtype is InvoiceLineSubtype.Detail;
            var vat = Obj(o, p, "vat", (v, at) => Vat(v, at, "BT-151", "BT-152", rateOptional: !counted),
                "The line VAT category (BG-30)");
            var statedNet = Dec(o, p, "netAmount");
            if (counted && statedNet is not null)
                Error(Child(p, "netAmount"), "A regular line calculates its net amount (BT-131) from the quantity and the net price, so it cannot state one. Remove netAmount, or set the subtype GROUP or INFORMATION.");
            var line = new InvoiceLine
            {
                Id = Str(o, p, "id"),
                ParentLineId = Str(o, p, "parentLineId"),
                StatusCode = Str(o, p, "statusCode"),
                Subtype = subtype,
                Note = Str(o, p, "note"),
                Name = name ?? string.Empty,
                Description = Str(o, p, "description"),
                SellerItemId = Str(o, p, "sellerItemId"),
                BuyerItemId = Str(o, p, "buyerItemId"),
                StandardItemId = ObjectId(o, p, "standardItemId", "The item standard identifier (BT-157)"),
                Classifications = List(o, p, "classifications", (c, at) =>
                {
                    if (!IsObject(c, at)) return null;
                    var code = Str(c, at, "code", "The item classification code (BT-158)");
                    var list = Str(c, at, "listId", "The classification list identifier (BT-158-1)");
                    var version = Str(c, at, "listVersion");
                    return code is not null && list is not null ? new ItemClassification(code, list, version) : null;
                }),
                OriginCountry = Str(o, p, "originCountry"),
                Manufacturer = Obj(o, p, "manufacturer", (m, at) => Party(m, at, "manufacturer", "ZUGFeRD 2.5 EXTENDED")),
                Attributes = List(o, p, "attributes", (a, at) =>
                {
                    if (!IsObject(a, at)) return null;
                    var n = Str(a, at, "name", counted ? "The item attribute name (BT-160)" : null);
                    var v = Str(a, at, "value", counted ? "The item attribute value (BT-161)" : null);
                    return (counted ? n is not null && v is not null : true) ? new ItemProperty(n ?? string.Empty, v ?? string.Empty) : null;
                }),
                ItemSeller = Obj(o, p, "itemSeller", LineSeller),
                TaxPointDateCode = Code<TaxPointDateCode>(o, p, "taxPointDateCode",
                    n => Enum.IsDefined((TaxPointDateCode)n) ? (TaxPointDateCode)n : null),
                ObjectIdentifier = ObjectId(o, p, "objectIdentifier", "The line object identifier (BT-128)"),
                AdditionalObjectIdentifiers = List(o, p, "additionalObjectIdentifiers", (e, at) =>
                    IsObject(e, at) && Str(e, at, "value", "The line object identifier (BT-128)") is { } value
                        ? new ObjectIdentifier(value, Str(e, at, "scheme"))
                        : null),
                BuyerAccountingReference = Str(o, p, "buyerAccountingReference"),
                WithoutAmounts = Bool(o, p, "withoutAmounts") ?? false,
                Quantity = quantity ?? 0m,
                UnitCode = unit ?? string.Empty,
                NetPrice = price ?? 0m,
                BaseQuantity = Dec(o, p, "baseQuantity"),
                GrossPrice = Dec(o, p, "grossPrice"),
                PriceDiscount = Dec(o, p, "priceDiscount"),
                AllowancesAndCharges = List(o, p, "allowancesAndCharges", LineAllowanceCharge),
                Vat = vat,

                // A regular line derives its net amount from the quantity and the net price; a group or information line keeps what it says.
                StatedNetAmount = counted ? null : statedNet,
                Period = Obj(o, p, "period", Period),
                DeliverTo = Obj(o, p, "deliverTo", DeliverTo),
                DeliveryDate = Date(o, p, "deliveryDate"),
                OrderLineReference = Str(o, p, "orderLineReference"),
                StatedVatAmount = Dec(o, p, "vatAmount"),
                StatedVatAmountInTaxCurrency = Dec(o, p, "vatAmountInTaxCurrency"),
                StatedGrossAmount = Dec(o, p, "grossAmount"),
                PrecedingInvoice = Obj(o, p, "precedingInvoice", Preceding),
            };

            return name is not null && quantity is not null && unit is not null && price is not null && vat is not null
                ? line : null;
        }

        ItalyInvoiceData? Italy(JsonElement o, string p) => new()
        {
            DocumentType = Str(o, p, "documentType"),
            WithholdingTaxes = List(o, p, "withholdingTaxes", WithholdingTax),
            WithholdingLineIds = Has(o, "withholdingLineIds", out _) ? List(o, p, "withholdingLineIds", TextItem) : null,
            PensionFunds = List(o, p, "pensionFunds", PensionFund),
            DocumentDiscounts = List(o, p, "documentDiscounts", DocumentDiscount),
            ProjectCode = Str(o, p, "projectCode"),
            TenderCode = Str(o, p, "tenderCode"),
            FrameworkAgreement = Str(o, p, "frameworkAgreement"),
            WorkProgressPhases = Ints(o, p, "workProgressPhases"),
            Transport = Obj(o, p, "transport", Transport),
            Vehicle = Obj(o, p, "vehicle", Vehicle),
            Instalments = List(o, p, "instalments", Instalment),
        };

        ItalyWithholdingTax? WithholdingTax(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var type = Str(o, p, "type", "The type of the withholding tax (TipoRitenuta)");
            var rate = Dec(o, p, "rate", "The rate of the withholding tax (AliquotaRitenuta)");
            var amount = Dec(o, p, "amount", "The amount withheld (ImportoRitenuta)");
            var reason = Str(o, p, "paymentReason", "The reason of the payment (CausalePagamento)");
            return type is not null && rate is not null && amount is not null && reason is not null
                ? new ItalyWithholdingTax(type, rate.Value, amount.Value, reason) : null;
        }

        ItalyPensionFund? PensionFund(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var type = Str(o, p, "type", "The pension fund (TipoCassa)");
            var rate = Dec(o, p, "rate", "The contribution rate (AlCassa)");
            var amount = Dec(o, p, "amount", "The contribution (ImportoContributoCassa)");
            var taxableBase = Dec(o, p, "taxableBase");
            var vat = Obj(o, p, "vat", (v, vp) => Vat(v, vp, "The VAT category of the contribution",
                "The VAT rate of the contribution (AliquotaIVA)"), "The VAT category of the contribution");
            var withheld = Bool(o, p, "withheld") ?? false;
            var reference = Str(o, p, "administrationReference");
            return type is not null && rate is not null && amount is not null && vat is not null
                ? new ItalyPensionFund(type, rate.Value, amount.Value, taxableBase, vat)
                {
                    Withheld = withheld,
                    AdministrationReference = reference,
                }
                : null;
        }

        ItalyDocumentDiscount? DocumentDiscount(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var surcharge = Bool(o, p, "isSurcharge", "Whether it is a surcharge (Tipo MG) or a discount (Tipo SC)");
            var percentage = Dec(o, p, "percentage");
            var amount = Dec(o, p, "amount");

            if (percentage is null && amount is null && !o.TryGetProperty("percentage", out _)
                && !o.TryGetProperty("amount", out _))
            {
                Error(p, "A discount or surcharge gives a percentage (Percentuale), an amount (Importo) or both.");
                return null;
            }

            return surcharge is not null
                ? new ItalyDocumentDiscount(surcharge.Value, percentage, amount) : null;
        }

        ItalyTransport? Transport(JsonElement o, string p) => new()
        {
            Means = Str(o, p, "means"),
            Reason = Str(o, p, "reason"),
            Packages = Int(o, p, "packages"),
            Description = Str(o, p, "description"),
            WeightUnit = Str(o, p, "weightUnit"),
            GrossWeight = Dec(o, p, "grossWeight"),
            NetWeight = Dec(o, p, "netWeight"),
            CollectedAt = DateAndTime(o, p, "collectedAt"),
            TransportStart = Date(o, p, "transportStart"),
            DeliveryTerms = Str(o, p, "deliveryTerms"),
        };

        ItalyVehicle? Vehicle(JsonElement o, string p)
        {
            var firstRegistration = Date(o, p, "firstRegistration", "The date of the first registration of the vehicle (Data)");
            var distance = Str(o, p, "distance", "The distance travelled or the hours of use (TotalePercorso)");
            return firstRegistration is not null && distance is not null
                ? new ItalyVehicle(firstRegistration.Value, distance) : null;
        }

        ItalyInstalment? Instalment(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var method = Str(o, p, "method", "The payment method of the instalment (ModalitaPagamento)");
            var due = Date(o, p, "dueDate");
            var amount = Dec(o, p, "amount", "The amount of the instalment (ImportoPagamento)");
            return method is not null && amount is not null ? new ItalyInstalment(method, due, amount.Value) : null;
        }

        PolandInvoiceData? Poland(JsonElement o, string p) => new()
        {
            SplitPayment = Bool(o, p, "splitPayment") ?? false,
            CashAccounting = Bool(o, p, "cashAccounting") ?? false,
            MarginScheme = Code<PolandMarginScheme>(o, p, "marginScheme", _ => null) ?? PolandMarginScheme.None,
            CorrectionReason = Str(o, p, "correctionReason"),
            CorrectionType = Int(o, p, "correctionType"),
            LinesBeforeCorrection = List(o, p, "linesBeforeCorrection", Line),
            PrepaymentInvoices = List(o, p, "prepaymentInvoices", PrepaymentInvoice),
            ThirdParties = List(o, p, "thirdParties", ThirdParty),
            BankNames = BankNames(o, p, "bankNames"),
        };

        PolandPrepaymentInvoice? PrepaymentInvoice(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var ksef = Str(o, p, "ksefNumber");
            var number = Str(o, p, "number");
            if (ksef is null && number is null)
            {
                Error(p, "A prepayment invoice has its KSeF number (NrKSeFFaZaliczkowej) or its number outside KSeF (NrFaZaliczkowej).");
                return null;
            }
            return new PolandPrepaymentInvoice(ksef, number);
        }

        PolandThirdParty? ThirdParty(JsonElement o, string p)
        {
            if (!IsObject(o, p)) return null;
            var name = Str(o, p, "name", "The name of the third party (Nazwa)");
            var role = Int(o, p, "role", "The role of the third party (Rola)");
            var nip = Str(o, p, "nip");
            var address = Obj(o, p, "address", (a, ap) => Address(a, ap, "The country of the third party"));
            return name is not null && role is not null ? new PolandThirdParty(name, role.Value, nip) { Address = address } : null;
        }

        Dictionary<string, string> BankNames(JsonElement obj, string path, string name)
        {
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            var at = Child(path, name);
            if (!Has(obj, name, out var value) || !IsObject(value, at)) return names;
            foreach (var property in value.EnumerateObject())
                if (TextItem(property.Value, Child(at, property.Name)) is { } bankName) names[property.Name] = bankName;
            return names;
        }
        int? Int(JsonElement obj, string path, string name, string? required = null)
        {
            var at = Child(path, name);
            if (!Has(obj, name, out var value))
            {
                if (required is not null) Missing(at, required);
                return null;
            }
            return Number(value, at);
        }

        int? Number(JsonElement value, string at)
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out number)) return number;
            Error(at, "must be a whole number, not " + (value.ValueKind == JsonValueKind.String ? Quote(value.GetString()!) : Kind(value)) + ".");
            return null;
        }

        /// <summary>An array of whole numbers; each may be a JSON number or a string of digits.</summary>
        List<int> Ints(JsonElement obj, string path, string name)
        {
            var list = new List<int>();
            var at = Child(path, name);
            if (!Has(obj, name, out var value)) return list;
            if (value.ValueKind != JsonValueKind.Array)
            {
                Error(at, "must be an array, not " + Kind(value) + ".");
                return list;
            }
            var i = 0;
            foreach (var element in value.EnumerateArray())
            {
                if (Number(element, $"{at}[{i}]") is { } number) list.Add(number);
                i++;
            }
            return list;
        }

        DateTime? DateAndTime(JsonElement obj, string path, string name)
        {
            if (!Has(obj, name, out var value)) return null;
            var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            if (text is not null && DateTime.TryParseExact(text, DateTimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out var when)) return when;
            Error(Child(path, name), "must be a date and time in the form " +
                "yyyy-MM-ddTHH:mm:ss with an optional offset, such as 2026-10-31T14:30:00+01:00, not " +
                (text is not null ? Quote(text) : Kind(value)) + ".");
            return null;
        }
    }

    sealed class Writer(Utf8JsonWriter w)
    {
        void Italy(ItalyInvoiceData italy)
        {
            if (italy is null || italy.IsEmpty) return;
            w.WriteStartObject("italy");
            Str("documentType", italy.DocumentType);
            Array("withholdingTaxes", italy.WithholdingTaxes, tax =>
            {
                w.WriteStartObject();
                w.WriteString("type", tax.Type);
                w.WriteNumber("rate", tax.Rate);
                w.WriteNumber("amount", tax.Amount);
                w.WriteString("paymentReason", tax.PaymentReason);
                w.WriteEndObject();
            });
            if (italy.WithholdingLineIds is { } ids)
            {
                w.WriteStartArray("withholdingLineIds");
                foreach (var id in ids) w.WriteStringValue(id);
                w.WriteEndArray();
            }
            Array("pensionFunds", italy.PensionFunds, fund =>
            {
                w.WriteStartObject();
                w.WriteString("type", fund.Type);
                w.WriteNumber("rate", fund.Rate);
                w.WriteNumber("amount", fund.Amount);
                Num("taxableBase", fund.TaxableBase);
                Vat(fund.Vat);
                if (fund.Withheld) w.WriteBoolean("withheld", true);
                Str("administrationReference", fund.AdministrationReference);
                w.WriteEndObject();
            });
            Array("documentDiscounts", italy.DocumentDiscounts, discount =>
            {
                w.WriteStartObject();
                w.WriteBoolean("isSurcharge", discount.IsSurcharge);
                Num("percentage", discount.Percentage);
                Num("amount", discount.Amount);
                w.WriteEndObject();
            });
            Str("projectCode", italy.ProjectCode);
            Str("tenderCode", italy.TenderCode);
            Str("frameworkAgreement", italy.FrameworkAgreement);
            Array("workProgressPhases", italy.WorkProgressPhases, w.WriteNumberValue);
            if (italy.Transport is { } transport)
            {
                w.WriteStartObject("transport");
                Str("means", transport.Means);
                Str("reason", transport.Reason);
                if (transport.Packages is { } packages) w.WriteNumber("packages", packages);
                Str("description", transport.Description);
                Str("weightUnit", transport.WeightUnit);
                Num("grossWeight", transport.GrossWeight);
                Num("netWeight", transport.NetWeight);
                if (transport.CollectedAt is { } collectedAt)
                {
                    var utc = collectedAt.Kind == DateTimeKind.Local ? collectedAt.ToUniversalTime() : collectedAt;
                    w.WriteString("collectedAt", utc.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
                }
                Date("transportStart", transport.TransportStart);
                Str("deliveryTerms", transport.DeliveryTerms);
                w.WriteEndObject();
            }
            if (italy.Vehicle is { } vehicle)
            {
                w.WriteStartObject("vehicle");
                Date("firstRegistration", vehicle.FirstRegistration);
                w.WriteString("distance", vehicle.Distance);
                w.WriteEndObject();
            }
            Array("instalments", italy.Instalments, instalment =>
            {
                w.WriteStartObject();
                w.WriteString("method", instalment.Method);
                Date("dueDate", instalment.DueDate);
                w.WriteNumber("amount", instalment.Amount);
                w.WriteEndObject();
            });
            w.WriteEndObject();
        }

        void Poland(PolandInvoiceData poland)
        {
            if (poland is null || poland.IsEmpty) return;
            w.WriteStartObject("poland");
            if (poland.SplitPayment) w.WriteBoolean("splitPayment", true);
            if (poland.CashAccounting) w.WriteBoolean("cashAccounting", true);
            if (poland.MarginScheme != PolandMarginScheme.None)
            {
                var margin = poland.MarginScheme.ToString();
                w.WriteString("marginScheme", char.ToLowerInvariant(margin[0]) + margin[1..]);
            }
            Str("correctionReason", poland.CorrectionReason);
            if (poland.CorrectionType is { } correctionType) w.WriteNumber("correctionType", correctionType);
            if (poland.LinesBeforeCorrection.Count > 0)
            {
                w.WriteStartArray("linesBeforeCorrection");
                foreach (var line in poland.LinesBeforeCorrection) Line(line);
                w.WriteEndArray();
            }
            Array("prepaymentInvoices", poland.PrepaymentInvoices, prepayment =>
            {
                w.WriteStartObject();
                Str("ksefNumber", prepayment.KsefNumber);
                Str("number", prepayment.Number);
                w.WriteEndObject();
            });
            Array("thirdParties", poland.ThirdParties, party =>
            {
                w.WriteStartObject();
                w.WriteString("name", party.Name);
                w.WriteNumber("role", party.Role);
                Str("nip", party.Nip);
                Address(party.Address);
                w.WriteEndObject();
            });
            if (poland.BankNames.Count > 0)
            {
                w.WriteStartObject("bankNames");
                foreach (var (number, bankName) in poland.BankNames.OrderBy(b => b.Key, StringComparer.Ordinal)) w.WriteString(number, bankName);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }

        public void Invoice(Invoice invoice)
        {
            w.WriteStartObject();
            w.WriteString("number", invoice.Number);
            Date("issueDate", invoice.IssueDate);
            if (invoice.IssueTime is { } time) w.WriteString("issueTime", time.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            if (invoice.Edition == En16931Edition.V2026) w.WriteNumber("edition", 2026);
            if (invoice.TypeCode != InvoiceTypeCode.Commercial) w.WriteNumber("typeCode", (int)invoice.TypeCode);
            w.WriteString("currency", invoice.Currency);
            Str("taxCurrency", invoice.TaxCurrency);
            Num("vatTotalInTaxCurrency", invoice.VatTotalInTaxCurrency);
            Num("taxCurrencyExchangeRate", invoice.TaxCurrencyExchangeRate);
            Date("taxPointDate", invoice.TaxPointDate);
            if (invoice.TaxPointDateCode is { } taxPointDateCode) w.WriteNumber("taxPointDateCode", (int)taxPointDateCode);
            Date("dueDate", invoice.DueDate);
            Str("buyerReference", invoice.BuyerReference);
            Array("additionalBuyerReferences", invoice.AdditionalBuyerReferences, w.WriteStringValue);
            Str("projectReference", invoice.ProjectReference);
            Str("contractReference", invoice.ContractReference);
            Str("purchaseOrderReference", invoice.PurchaseOrderReference);
            Array("additionalPurchaseOrderReferences", invoice.AdditionalPurchaseOrderReferences,
                w.WriteStringValue);
            Str("salesOrderReference", invoice.SalesOrderReference);
            Str("receivingAdviceReference", invoice.ReceivingAdviceReference);
            Array("additionalReceivingAdviceReferences", invoice.AdditionalReceivingAdviceReferences,
                w.WriteStringValue);
            Str("despatchAdviceReference", invoice.DespatchAdviceReference);
            Array("additionalDespatchAdviceReferences", invoice.AdditionalDespatchAdviceReferences,
                w.WriteStringValue);
            Str("tenderOrLotReference", invoice.TenderOrLotReference);
            Id("invoicedObject", invoice.InvoicedObject?.Value, invoice.InvoicedObject?.Scheme);
            Array("supportingDocuments", invoice.SupportingDocuments, SupportingDocument);
            Str("buyerAccountingReference", invoice.BuyerAccountingReference);
            Str("paymentTerms", invoice.PaymentTerms);
            Array("additionalPaymentTerms", invoice.AdditionalPaymentTerms, w.WriteStringValue);
            Array("cashDiscounts", invoice.CashDiscounts, discount =>
            {
                w.WriteStartObject();
                Date("endDate", discount.EndDate);
                Num("percent", discount.Percent);
                Num("amount", discount.Amount);
                w.WriteEndObject();
            });
            Array("lateInterests", invoice.LateInterests, interest =>
            {
                w.WriteStartObject();
                Date("startDate", interest.StartDate);
                Num("yearlyPercent", interest.YearlyPercent);
                Num("amount", interest.Amount);
                w.WriteEndObject();
            });
            Array("thirdPartyCharges", invoice.ThirdPartyCharges, charge =>
            {
                w.WriteStartObject();
                w.WriteNumber("amount", charge.Amount);
                Str("description", charge.Description);
                w.WriteEndObject();
            });
            Array("notes", invoice.Notes, Note);
            Str("businessProcess", invoice.BusinessProcess);
            Str("specificationId", invoice.SpecificationId);
            Array("precedingInvoices", invoice.PrecedingInvoices, Preceding);
            Party("seller", invoice.Seller!);
            Party("buyer", invoice.Buyer!);
            if (invoice.Payee is { } payee)
            {
                w.WriteStartObject("payee");
                w.WriteString("name", payee.Name);
                Id("identifier", payee.Identifier?.Value, payee.Identifier?.Scheme);
                Id("legalRegistrationId", payee.LegalRegistrationId?.Value, payee.LegalRegistrationId?.Scheme);
                w.WriteEndObject();
            }
            if (invoice.SellerTaxRepresentative is { } representative)
            {
                w.WriteStartObject("sellerTaxRepresentative");
                w.WriteString("name", representative.Name);
                w.WriteString("vatId", representative.VatId);
                Address(representative.Address);
                w.WriteEndObject();
            }
            DeliverTo(invoice.DeliverTo);
            Date("deliveryDate", invoice.DeliveryDate);
            Period(invoice.Period);
            if (invoice.Payment is { } payment) Payment(payment);
            Array("allowancesAndCharges", invoice.AllowancesAndCharges, AllowanceCharge);
            if (invoice.PrepaidAmount != 0) w.WriteNumber("prepaidAmount", invoice.PrepaidAmount);
            if (invoice.RoundingAmount != 0) w.WriteNumber("roundingAmount", invoice.RoundingAmount);
            Array("financialAdjustments", invoice.FinancialAdjustments, FinancialAdjustment);
            Italy(invoice.Italy);
            Poland(invoice.Poland);
            w.WriteStartArray("lines");
            foreach (var line in invoice.Lines) Line(line);
            w.WriteEndArray();
            w.WriteEndObject();
        }

        void SupportingDocument(SupportingDocument document)
        {
            w.WriteStartObject();
            w.WriteString("reference", document.Reference);
            Str("description", document.Description);
            Str("externalLocation", document.ExternalLocation);
            if (document.Attachment is { } attachment)
            {
                w.WriteStartObject("attachment");
                w.WriteBase64String("content", attachment.Content.Span);
                w.WriteString("mimeCode", attachment.MimeCode);
                w.WriteString("fileName", attachment.FileName);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }

        /// <summary>An invoice note that has no subject code is written as its plain text; the reader reads that back as such.</summary>
        void Note(InvoiceNote note)
        {
            if (note.SubjectCode is null) { w.WriteStringValue(note.Text); return; }

            w.WriteStartObject();
            w.WriteString("text", note.Text);
            w.WriteString("subjectCode", note.SubjectCode);
            w.WriteEndObject();
        }

        void Preceding(PrecedingInvoice preceding)
        {
            w.WriteStartObject();
            w.WriteString("number", preceding.Number);
            Date("issueDate", preceding.IssueDate);
            if (preceding.TypeCode is { } code) w.WriteNumber("typeCode", (int)code);
            w.WriteEndObject();
        }

        void Party(string name, Party party)
        {
            w.WriteStartObject(name);
            w.WriteString("name", party.Name);
            Str("tradingName", party.TradingName);
            Id("identifier", party.Identifier?.Value, party.Identifier?.Scheme);
            Array("additionalIdentifiers", party.AdditionalIdentifiers, id =>
            {
                if (id.Scheme is null) w.WriteStringValue(id.Value);
                else
                {
                    w.WriteStartObject();
                    w.WriteString("value", id.Value);
                    w.WriteString("scheme", id.Scheme);
                    w.WriteEndObject();
                }
            });
            Id("legalRegistrationId", party.LegalRegistrationId?.Value, party.LegalRegistrationId?.Scheme);
            Str("vatId", party.VatId);
            Str("taxNumber", party.TaxNumber);
            Str("additionalLegalInfo", party.AdditionalLegalInfo);
            if (party.ElectronicAddress is { } electronicAddress)
            {
                w.WriteStartObject("electronicAddress");
                w.WriteString("value", electronicAddress.Value);
                w.WriteString("scheme", electronicAddress.Scheme);
                w.WriteEndObject();
            }
            Address(party.Address);
            if (party.Contact is { } contact)
            {
                w.WriteStartObject("contact");
                Str("name", contact.Name);
                Str("phone", contact.Phone);
                Str("email", contact.Email);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }

        void Address(PostalAddress address)
        {
            if (address is null) return;
            w.WriteStartObject("address");
            w.WriteString("countryCode", address.CountryCode);
            Str("line1", address.Line1);
            Str("line2", address.Line2);
            Str("line3", address.Line3);
            Str("city", address.City);
            Str("postCode", address.PostCode);
            Str("countrySubdivision", address.CountrySubdivision);
            w.WriteEndObject();
        }

        void Payment(PaymentInstructions payment)
        {
            w.WriteStartObject("payment");
            w.WriteNumber("meansCode", (int)payment.MeansCode);
            Str("meansText", payment.MeansText);
            Str("remittanceInformation", payment.RemittanceInformation);
            Array("creditTransfers", payment.CreditTransfers, transfer =>
            {
                w.WriteStartObject();
                w.WriteString("accountId", transfer.AccountId);
                Str("accountName", transfer.AccountName);
                Str("serviceProviderId", transfer.ServiceProviderId);
                w.WriteEndObject();
            });
            if (payment.DirectDebit is { } directDebit)
            {
                w.WriteStartObject("directDebit");
                Str("mandateReference", directDebit.MandateReference);
                Str("creditorId", directDebit.CreditorId);
                Str("debitedAccountId", directDebit.DebitedAccountId);
                Str("debitedAccountName", directDebit.DebitedAccountName);
                Str("debtorServiceProviderId", directDebit.DebtorServiceProviderId);
                w.WriteEndObject();
            }
            if (payment.Card is { } card)
            {
                w.WriteStartObject("card");
                w.WriteString("accountNumber", card.AccountNumber);
                Str("holderName", card.HolderName);
                Str("network", card.Network);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }

        void Vat(VatCategory vat)
        {
            w.WriteStartObject("vat");
            w.WriteString("category", vat.Letter);
            Num("rate", vat.Rate);
            Str("exemptionReason", vat.ExemptionReason);
            Str("exemptionReasonCode", vat.ExemptionReasonCode);
            w.WriteEndObject();
        }

        void AllowanceCharge(AllowanceCharge item)
        {
            w.WriteStartObject();
            w.WriteBoolean("isCharge", item.IsCharge);
            w.WriteNumber("amount", item.Amount);
            Vat(item.Vat);
            Num("baseAmount", item.BaseAmount);
            Num("percentage", item.Percentage);
            Str("reason", item.Reason);
            Str("reasonCode", item.ReasonCode);
            w.WriteEndObject();
        }

        void LineAllowanceCharge(LineAllowanceCharge item)
        {
            w.WriteStartObject();
            w.WriteBoolean("isCharge", item.IsCharge);
            w.WriteNumber("amount", item.Amount);
            Num("baseAmount", item.BaseAmount);
            Num("percentage", item.Percentage);
            Str("reason", item.Reason);
            Str("reasonCode", item.ReasonCode);
            w.WriteEndObject();
        }

        void FinancialAdjustment(FinancialAdjustment adjustment)
        {
            w.WriteStartObject();
            w.WriteString("reason", adjustment.Reason);
            w.WriteNumber("amount", adjustment.Amount);
            w.WriteEndObject();
        }

        void Line(InvoiceLine line)
        {
            w.WriteStartObject();
            Str("id", line.Id);
            Str("parentLineId", line.ParentLineId);
            Str("statusCode", line.StatusCode);
            if (line.Subtype is { } subtype) w.WriteString("subtype", subtype switch
            {
                InvoiceLineSubtype.Group => "GROUP",
                InvoiceLineSubtype.Information => "INFORMATION",
                _ => "DETAIL",
            });
            Str("note", line.Note);
            w.WriteString("name", line.Name);
            Str("description", line.Description);
            Str("sellerItemId", line.SellerItemId);
            Str("buyerItemId", line.BuyerItemId);
            Id("standardItemId", line.StandardItemId?.Value, line.StandardItemId?.Scheme);
            Array("classifications", line.Classifications, classification =>
            {
                w.WriteStartObject();
                w.WriteString("code", classification.Code);
                w.WriteString("listId", classification.ListId);
                Str("listVersion", classification.ListVersion);
                w.WriteEndObject();
            });
            Str("originCountry", line.OriginCountry);
            if (line.Manufacturer is { } manufacturer) Party("manufacturer", manufacturer);

            Array("attributes", line.Attributes, attribute =>
            {
                w.WriteStartObject();
                if (line.IsCounted || attribute.Name.Length > 0) w.WriteString("name", attribute.Name);
                if (line.IsCounted || attribute.Value.Length > 0) w.WriteString("value", attribute.Value);
                w.WriteEndObject();
            });
            if (line.ItemSeller is { } itemSeller)
            {
                w.WriteStartObject("itemSeller");
                Str("name", itemSeller.Name);
                Id("identifier", itemSeller.Identifier?.Value, itemSeller.Identifier?.Scheme);
                Id("legalRegistrationId", itemSeller.LegalRegistrationId?.Value,
                    itemSeller.LegalRegistrationId?.Scheme);
                Str("vatId", itemSeller.VatId);
                Address(itemSeller.Address);
                w.WriteEndObject();
            }
            if (line.TaxPointDateCode is { } lineTaxPointDateCode) w.WriteNumber("taxPointDateCode", (int)lineTaxPointDateCode);
            Id("objectIdentifier", line.ObjectIdentifier?.Value, line.ObjectIdentifier?.Scheme);
            Array("additionalObjectIdentifiers", line.AdditionalObjectIdentifiers, id =>
            {
                w.WriteStartObject();
                w.WriteString("value", id.Value);
                Str("scheme", id.Scheme);
                w.WriteEndObject();
            });
            Str("buyerAccountingReference", line.BuyerAccountingReference);
            if (line.WithoutAmounts) w.WriteBoolean("withoutAmounts", true);
            w.WriteNumber("quantity", line.Quantity);
            w.WriteString("unitCode", line.UnitCode);
            w.WriteNumber("netPrice", line.NetPrice);
            Num("baseQuantity", line.BaseQuantity);
            Num("grossPrice", line.GrossPrice);
            Num("priceDiscount", line.PriceDiscount);
            Array("allowancesAndCharges", line.AllowancesAndCharges, LineAllowanceCharge);
            Vat(line.Vat);

            if (line.Subtype is InvoiceLineSubtype.Group or InvoiceLineSubtype.Information) Num("netAmount", line.StatedNetAmount);
            Period(line.Period);
            DeliverTo(line.DeliverTo);
            Date("deliveryDate", line.DeliveryDate);
            Str("orderLineReference", line.OrderLineReference);
            Num("vatAmount", line.StatedVatAmount);
            Num("vatAmountInTaxCurrency", line.StatedVatAmountInTaxCurrency);
            Num("grossAmount", line.StatedGrossAmount);
            if (line.PrecedingInvoice is { } linePreceding)
            {
                w.WritePropertyName("precedingInvoice");
                Preceding(linePreceding);
            }
            w.WriteEndObject();
        }

        void DeliverTo(DeliveryParty deliverTo)
        {
            if (deliverTo is null) return;
            w.WriteStartObject("deliverTo");
            Str("name", deliverTo.Name);
            Id("locationId", deliverTo.LocationId?.Value, deliverTo.LocationId?.Scheme);
            Address(deliverTo.Address);
            w.WriteEndObject();
        }

        void Period(InvoicePeriod period)
        {
            if (period is null) return;
            w.WriteStartObject("period");
            Date("start", period.Start);
            Date("end", period.End);
            w.WriteEndObject();
        }

        /// <summary>Writes the named array when it has items, and omits it when it is empty.</summary>
        void Array<T>(string name, IReadOnlyList<T> items, Action<T> item)
        {
            if (items.Count == 0) return;
            w.WriteStartArray(name);
            foreach (var i in items) item(i);
            w.WriteEndArray();
        }

        void Id(string name, string? value, string? scheme)
        {
            if (value is null) return;
            if (scheme is null) w.WriteString(name, value);
            else
            {
                w.WriteStartObject(name);
                w.WriteString("value", value);
                w.WriteString("scheme", scheme);
                w.WriteEndObject();
            }
        }

        void Str(string name, string? value)
        {
            if (value is not null) w.WriteString(name, value);
        }

        void Num(string name, decimal? value)
        {
            if (value is { } number) w.WriteNumber(name, number);
        }

        void Date(string name, DateOnly? value)
        {
            if (value is { } date) w.WriteString(name, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>One property: its name, its JSON Schema type, the note that says what it is, and whether it is required.</summary>
    readonly record struct SchemaProperty(string Name, string Type, string Description, bool Required = false);

    /// <summary>One definition: its name, its description, its properties, and whether a plain text may stand in its place.</summary>
    sealed record SchemaObject(string Name, string Description, SchemaProperty[] Properties, bool OrText = false);

    /// <summary>Builds the schema from the definitions of the properties the reader reads and the writer writes.</summary>
    static class SchemaWriter
    {
        /// <summary>The properties of each definition with their types, and whether it also takes a plain text.</summary>
        static Dictionary<string, (IReadOnlyList<(string Name, string Type)> Properties, bool OrText)> BuildShapes()
        {
            var shapes = new Dictionary<string, (IReadOnlyList<(string Name, string Type)> Properties, bool OrText)>(StringComparer.Ordinal);
            foreach (var definition in Objects.Prepend(Root))
                shapes[definition.Name] = (definition.Properties.Select(p => (p.Name, p.Type)).ToArray(), definition.OrText);
            shapes["identifier"] = (new (string, string)[] { ("value", "requiredText"), ("scheme", "text") }, true);
            return shapes;
        }

        /// <summary>Writes the schema of the JSON form to the writer, as one object.</summary>
        public static void Write(Utf8JsonWriter json)
        {
            json.WriteStartObject();
            json.WriteString("$schema", "https://json-schema.org/draft/2020-12/schema");
            json.WriteString("title", "EN 16931 invoice (JSON form)");
            ObjectBody(json, Root);
            json.WriteStartObject("$defs");
            Primitives(json);
            foreach (var definition in Objects)
            {
                json.WriteStartObject(definition.Name);
                if (definition.OrText)
                {
                    json.WriteString("description", definition.Description);
                    json.WriteStartArray("anyOf");
                    Ref(json, "requiredText");
                    json.WriteStartObject();
                    ObjectBody(json, definition with { Description = string.Empty });
                    json.WriteEndObject();
                    json.WriteEndArray();
                }
                else ObjectBody(json, definition);
                json.WriteEndObject();
            }
            json.WriteEndObject();
            json.WriteEndObject();
        }

        static void ObjectBody(Utf8JsonWriter json, SchemaObject definition)
        {
            if (definition.Description.Length > 0) json.WriteString("description", definition.Description);
            json.WriteString("type", "object");
            json.WriteStartObject("properties");
            foreach (var property in definition.Properties)
            {
                json.WriteStartObject(property.Name);
                json.WriteString("description", property.Description);

                // An array of a definition is written as its type after a square bracket; a plus marks it not empty.
                if (property.Type.StartsWith('['))
                {
                    var nonEmpty = property.Type.EndsWith('+');
                    json.WriteString("type", "array");
                    json.WritePropertyName("items");
                    Ref(json, property.Type[1..(nonEmpty ? ^1 : ^0)]);
                    if (nonEmpty) json.WriteNumber("minItems", 1);
                }
                else json.WriteString("$ref", "#/$defs/" + property.Type);
                json.WriteEndObject();
            }
            json.WriteEndObject();
            json.WriteStartArray("required");
            foreach (var property in definition.Properties.Where(p => p.Required)) json.WriteStringValue(property.Name);
            json.WriteEndArray();
        }

        static void Ref(Utf8JsonWriter json, string name)
        {
            json.WriteStartObject();
            json.WriteString("$ref", "#/$defs/" + name);
            json.WriteEndObject();
        }

        /// <summary>The leaf types: texts, numbers, dates, identifiers and codes.</summary>
        static void Primitives(Utf8JsonWriter json)
        {
            json.WriteStartObject("text");
            json.WriteString("description", "A text; a number is read as its text.");
            json.WriteStartArray("type");
            json.WriteStringValue("string");
            json.WriteStringValue("number");
            json.WriteEndArray();
            json.WriteEndObject();

            json.WriteStartObject("requiredText");
            json.WriteString("description", "A text that is not blank; a number is read as its text.");
            json.WriteStartArray("anyOf");
            json.WriteStartObject();
            json.WriteString("type", "string");
            json.WriteString("pattern", @"\S");
            json.WriteEndObject();
            json.WriteStartObject();
            json.WriteString("type", "number");
            json.WriteEndObject();
            json.WriteEndArray();
            json.WriteEndObject();

            json.WriteStartObject("decimal");
            json.WriteString("description", "An amount, price, quantity or rate: a JSON number, " +
                "or a string with a point as the decimal separator.");
            json.WriteStartArray("anyOf");
            json.WriteStartObject();
            json.WriteString("type", "number");
            json.WriteEndObject();
            json.WriteStartObject();
            json.WriteString("type", "string");
            json.WriteString("pattern", @"^\s*[+-]?([0-9]+(\.[0-9]*)?|\.[0-9]+)\s*$");
            json.WriteEndObject();
            json.WriteEndArray();
            json.WriteEndObject();

            json.WriteStartObject("date");
            json.WriteString("description", "A date in the form yyyy-MM-dd, such as 2026-10-31.");
            json.WriteString("type", "string");
            json.WriteString("pattern", "^[0-9]{4}-[0-9]{2}-[0-9]{2}$");
            json.WriteEndObject();

            json.WriteStartObject("time");
            json.WriteString("description", "A time in the form HH:mm:ss, such as 14:30:00.");
            json.WriteString("type", "string");
            json.WriteString("pattern", "^[0-9]{2}:[0-9]{2}(:[0-9]{2})?$");
            json.WriteEndObject();

            json.WriteStartObject("edition");
            json.WriteString("description", "An edition of EN 16931-1: 2017 or 2026, " +
                "or the member name v2017 or v2026 of En16931Edition.");
            json.WriteStartArray("enum");
            json.WriteNumberValue(2017);
            json.WriteNumberValue(2026);
            json.WriteStringValue("2017");
            json.WriteStringValue("2026");
            json.WriteStringValue("v2017");
            json.WriteStringValue("v2026");
            json.WriteEndArray();
            json.WriteEndObject();

            // A Boolean is read only as true or false.
            json.WriteStartObject("boolean");
            json.WriteString("type", "boolean");
            json.WriteEndObject();

            // Unlike a decimal, a whole number takes no decimal separator.
            json.WriteStartObject("integer");
            json.WriteString("description", "A whole number: a JSON number, or a string of digits.");
            json.WriteStartArray("anyOf");
            json.WriteStartObject();
            json.WriteString("type", "integer");
            json.WriteEndObject();
            json.WriteStartObject();
            json.WriteString("type", "string");
            json.WriteString("pattern", "^[+-]?[0-9]+$");
            json.WriteEndObject();
            json.WriteEndArray();
            json.WriteEndObject();

            json.WriteStartObject("dateTime");
            json.WriteString("description", "A date and time in the form yyyy-MM-ddTHH:mm:ss, with " +
                "optional fractions of a second and an optional offset or Z. Without an offset the " +
                "time is unspecified.");
            json.WriteString("type", "string");
            json.WriteString("pattern", @"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:" +
                @"[0-9]{2}(\.[0-9]{1,7})?(Z|[+-][0-9]{2}:[0-9]{2})?$");
            json.WriteEndObject();

            json.WriteStartObject("marginScheme");
            json.WriteString("description", "The margin scheme of an FA(3) invoice: the member name " +
                "of PolandMarginScheme.");
            json.WriteStartArray("enum");
            foreach (var name in Names<PolandMarginScheme>()) json.WriteStringValue(name);
            json.WriteEndArray();
            json.WriteEndObject();

            json.WriteStartObject("bankNames");
            json.WriteString("description", "The names of the banks by the account number, " +
                "without spaces.");
            json.WriteString("type", "object");
            json.WritePropertyName("additionalProperties");
            Ref(json, "requiredText");
            json.WriteEndObject();

            json.WriteStartObject("base64");
            json.WriteString("description", "Binary content as Base64.");
            json.WriteString("type", "string");
            json.WriteString("pattern", "^[A-Za-z0-9+/=\\s]*$");
            json.WriteEndObject();

            json.WriteStartObject("identifier");
            json.WriteString("description", "An identifier: a string, or an object with the value and its scheme identifier.");
            json.WriteStartArray("anyOf");
            Ref(json, "requiredText");
            json.WriteStartObject();
            json.WriteString("type", "object");
            json.WriteStartObject("properties");
            json.WriteStartObject("value");
            json.WriteString("description", "The identifier.");
            json.WriteString("$ref", "#/$defs/requiredText");
            json.WriteEndObject();
            json.WriteStartObject("scheme");
            json.WriteString("description", "The scheme identifier, such as 0088 (GLN), 0160 (GTIN) or 0204 (Leitweg-ID).");
            json.WriteString("$ref", "#/$defs/text");
            json.WriteEndObject();
            json.WriteEndObject();
            json.WriteStartArray("required");
            json.WriteStringValue("value");
            json.WriteEndArray();
            json.WriteEndObject();
            json.WriteEndArray();
            json.WriteEndObject();

            Code(json, "typeCode", "An invoice type code: a number of UNTDID 1001, such as 380 or 381, or the member name of InvoiceTypeCode.", 999,
                Names<InvoiceTypeCode>());
            Code(json, "meansCode", "A payment means code: a number of UNTDID 4461, such as 58, or the member name of PaymentMeansCode.", 99,
                Names<PaymentMeansCode>());

            json.WriteStartObject("taxPointDateCode");
            json.WriteString("description", "A VAT point date code of UNTDID 2005: 3 (issue date), 35 (delivery date) or 432 (paid date), or the member name of TaxPointDateCode.");
            json.WriteStartArray("enum");
            foreach (var number in Enum.GetValues<TaxPointDateCode>()) json.WriteNumberValue((int)number);
            foreach (var number in Enum.GetValues<TaxPointDateCode>()) json.WriteStringValue(((int)number).ToString(CultureInfo.InvariantCulture));
            foreach (var name in Names<TaxPointDateCode>()) json.WriteStringValue(name);
            json.WriteEndArray();
            json.WriteEndObject();

            json.WriteStartObject("subtype");
            json.WriteString("description", "The subtype of an EXTENDED line: DETAIL (a regular line), GROUP (a subtotal of its sub-lines) or INFORMATION (no amount in the totals).");
            json.WriteStartArray("enum");
            json.WriteStringValue("DETAIL");
            json.WriteStringValue("GROUP");
            json.WriteStringValue("INFORMATION");
            json.WriteEndArray();
            json.WriteEndObject();

            json.WriteStartObject("vatCategory");
            json.WriteString("description", "A VAT category: the UNTDID 5305 letter, or the member name of VatCategoryCode.");
            json.WriteStartArray("enum");
            foreach (var code in Enum.GetValues<VatCategoryCode>()) json.WriteStringValue(VatCategories.ToLetter(code));
            foreach (var name in Names<VatCategoryCode>()) json.WriteStringValue(name);
            json.WriteEndArray();
            json.WriteEndObject();
        }

        /// <summary>A code that is named either by its number or by its member name.</summary>
        static void Code(Utf8JsonWriter json, string name, string description, int maximum, IEnumerable<string> names)
        {
            json.WriteStartObject(name);
            json.WriteString("description", description);
            json.WriteStartArray("anyOf");
            json.WriteStartObject();
            json.WriteString("type", "integer");
            json.WriteNumber("minimum", 1);
            json.WriteNumber("maximum", maximum);
            json.WriteEndObject();
            json.WriteStartObject();
            json.WriteString("type", "string");
            json.WriteString("pattern", maximum > 99 ? "^[0-9]{1,3}$" : "^[0-9]{1,2}$");
            json.WriteEndObject();
            json.WriteStartObject();
            json.WriteStartArray("enum");
            foreach (var n in names) json.WriteStringValue(n);
            json.WriteEndArray();
            json.WriteEndObject();
            json.WriteEndArray();
            json.WriteEndObject();
        }

        /// <summary>The member names of an enumeration with a lower-case first letter.</summary>
        static IEnumerable<string> Names<TEnum>() where TEnum : struct, Enum =>
            Enum.GetNames<TEnum>().Select(n => char.ToLowerInvariant(n[0]) + n[1..]);

        /// <summary>The root of the JSON Schema.</summary>
        static readonly SchemaObject Root = new("invoice",
            "An invoice in the EN 16931 JSON form that InvoiceJson reads, generated by InvoiceJson.GenerateJsonSchema(); " +
            "do not edit. The totals and the VAT breakdown are calculated from the lines. Unknown properties are ignored, " +
            "so the object can carry display data. Property names are case-sensitive.", [
            new("number", "requiredText", "The invoice number (BT-1).", true),
            new("issueDate", "date", "The issue date (BT-2).", true),
            new("issueTime", "time", "The issue time (BT-166); EN 16931-1:2026 only."),
            new("edition", "edition", "The edition of EN 16931-1: 2017 (the default) or 2026."),
            new("typeCode", "typeCode", "The invoice type code (BT-3), UNTDID 1001; 380 (commercial invoice) when left out."),
            new("currency", "text", "The invoice currency code (BT-5), ISO 4217; EUR when left out."),
            new("taxCurrency", "text", "The VAT accounting currency code (BT-6)."),
            new("vatTotalInTaxCurrency", "decimal", "The VAT total in the accounting currency (BT-111)."),
            new("taxCurrencyExchangeRate", "decimal", "The VAT accounting currency exchange rate (BT-167); EN 16931-1:2026 only."),
            new("taxPointDate", "date", "The VAT point date (BT-7)."),
            new("taxPointDateCode", "taxPointDateCode", "The VAT point date code (BT-8), UNTDID 2005."),
            new("dueDate", "date", "The payment due date (BT-9)."),
            new("buyerReference", "text", "The buyer reference (BT-10), such as the Leitweg-ID."),
            new("additionalBuyerReferences", "[requiredText", "The further buyer references (BT-10); EN 16931-1:2026 only."),
            new("projectReference", "text", "The project reference (BT-11)."),
            new("contractReference", "text", "The contract reference (BT-12)."),
            new("purchaseOrderReference", "text", "The purchase order reference (BT-13)."),
            new("additionalPurchaseOrderReferences", "[requiredText", "The further purchase order references when the invoice covers several orders; EN 16931-1:2026 only."),
            new("salesOrderReference", "text", "The sales order reference (BT-14)."),
            new("receivingAdviceReference", "text", "The receiving advice reference (BT-15)."),
            new("additionalReceivingAdviceReferences", "[requiredText", "The further receiving advice references (BT-15); EN 16931-1:2026 only."),
            new("despatchAdviceReference", "text", "The despatch advice reference (BT-16)."),
            new("additionalDespatchAdviceReferences", "[requiredText", "The further despatch advice references (BT-16); EN 16931-1:2026 only."),
            new("tenderOrLotReference", "text", "The tender or lot reference (BT-17)."),
            new("invoicedObject", "identifier", "The invoiced object identifier (BT-18) and its scheme (BT-18-1)."),
            new("supportingDocuments", "[supportingDocument", "The additional supporting documents (BG-24)."),
            new("buyerAccountingReference", "text", "The buyer accounting reference (BT-19)."),
            new("paymentTerms", "text", "The payment terms (BT-20)."),
            new("additionalPaymentTerms", "[requiredText", "The further payment terms (BG-33, BT-20); EN 16931-1:2026 only."),
            new("cashDiscounts", "[cashDiscount",
                "The cash discounts for early payment (BG-35); EN 16931-1:2026 only."),
            new("lateInterests", "[lateInterest", "The interest terms for late payment (BG-36); EN 16931-1:2026 only."),
            new("thirdPartyCharges", "[thirdPartyCharge",
                "The charges collected for a third party (BT-179), which the amount due includes; " +
                "EN 16931-1:2026 only."),
            new("notes", "[note", "The invoice notes (BG-1)."),
            new("businessProcess", "text", "The business process type (BT-23)."),
            new("specificationId", "text", "The specification identifier (BT-24) the invoice was read with. The writers ignore it; the profile decides BT-24. The validator uses it for the Peppol self-billing check."),
            new("profile", "text", "The identifier of the e-invoice profile, such as xrechnung" +
                ", zugferd:en16931 or a registry profile; not part of the invoice. InvoiceJson.ReadProfileId reads it, and an AXT template uses it only with einvoice=\"data\" or einvoice=\"auto\"."),
            new("precedingInvoices", "[precedingInvoice", "The preceding invoice references (BG-3)."),
            new("seller", "party", "The seller (BG-4).", true),
            new("buyer", "party", "The buyer (BG-7).", true),
            new("payee", "payee", "The payee (BG-10), when it is not the seller."),
            new("sellerTaxRepresentative", "taxRepresentative", "The seller tax representative (BG-11)."),
            new("deliverTo", "deliverTo", "The deliver-to party and address (BG-13, BG-15)."),
            new("deliveryDate", "date", "The actual delivery date (BT-72)."),
            new("period", "period", "The invoicing period (BG-14)."),
            new("payment", "payment", "The payment instructions (BG-16)."),
            new("allowancesAndCharges", "[allowanceCharge", "The document level allowances (BG-20) and charges (BG-21)."),
            new("prepaidAmount", "decimal", "The paid amount (BT-113)."),
            new("roundingAmount", "decimal", "The rounding amount (BT-114)."),
            new("financialAdjustments", "[financialAdjustment", "The financial adjustments of the ZUGFeRD 2.5 EXTENDED profile."),
            new("italy", "italy", "The Italian data without an EN 16931 term (Invoice.Italy), such as withholding tax, pension fund contributions and instalments; only FatturaPA carries it."),
            new("poland", "poland", "The Polish data without an EN 16931 term (Invoice.Poland), such as the split payment mark and the lines before a correction; only FA(3) carries it."),
            new("lines", "[line+", "The invoice lines (BG-25); at least one (BR-16).", true),
        ]);

        static readonly SchemaObject[] Objects =
        [
            new("note", "An invoice note (BG-1): a plain string, or an object with the text and its subject code.", [
                new("text", "requiredText", "The note text (BT-22).", true),
                new("subjectCode", "text", "The subject code (BT-21), UNTDID 4451."),
            ], OrText: true),
            new("precedingInvoice", "A preceding invoice reference (BG-3).", [
                new("number", "requiredText", "The preceding invoice number (BT-25).", true),
                new("issueDate", "date", "The preceding invoice issue date (BT-26)."),
                new("typeCode", "typeCode", "The preceding invoice type code (BT-202), UNTDID 1001; EN 16931-1:2026 only."),
            ]),
            new("supportingDocument", "An additional supporting document (BG-24).", [
                new("reference", "requiredText", "The supporting document reference (BT-122).", true),
                new("description", "text", "The supporting document description (BT-123)."),
                new("externalLocation", "text", "The external document location (BT-124), a URL."),
                new("attachment", "attachment", "The attached document (BT-125)."),
            ]),
            new("attachment", "An attached document (BT-125).", [
                new("content", "base64", "The document content as Base64 (BT-125).", true),
                new("mimeCode", "requiredText", "The MIME code (BT-125-1), such as application/pdf.", true),
                new("fileName", "requiredText", "The file name (BT-125-2).", true),
            ]),
            new("party", "The seller (BG-4), the buyer (BG-7) or the manufacturer of an item (ZUGFeRD 2.5 EXTENDED).", [
                new("name", "requiredText", "The name (BT-27, BT-44).", true),
                new("tradingName", "text", "The trading name (BT-28, BT-45)."),
                new("identifier", "identifier", "The party identifier (BT-29, BT-46) and its scheme."),
                new("additionalIdentifiers", "[identifier", "The further identifiers of the seller (BT-29) or the manufacturer; the buyer carries one (BT-46)."),
                new("legalRegistrationId", "identifier", "The legal registration identifier (BT-30, BT-47) and its scheme."),
                new("vatId", "text", "The VAT identifier (BT-31, BT-48)."),
                new("taxNumber", "text", "The tax registration identifier (BT-32)."),
                new("additionalLegalInfo", "text", "The additional legal information (BT-33)."),
                new("electronicAddress", "electronicAddress", "The electronic address (BT-34, BT-49)."),
                new("address", "address", "The postal address (BG-5, BG-8)."),
                new("contact", "contact", "The contact (BG-6, BG-9)."),
            ]),
            new("electronicAddress", "An electronic address with its scheme, such as EM for an e-mail address or 0204 for a Leitweg-ID.", [
                new("value", "requiredText", "The electronic address (BT-34, BT-49).", true),
                new("scheme", "requiredText", "The scheme identifier (BT-34-1, BT-49-1).", true),
            ]),
            new("address", "A postal address.", [
                new("countryCode", "requiredText", "The country code, ISO 3166-1 alpha-2 (BT-40, BT-55, BT-69, BT-80).", true),
                new("line1", "text", "The first address line (BT-35)."),
                new("line2", "text", "The second address line (BT-36)."),
                new("line3", "text", "The third address line (BT-162)."),
                new("city", "text", "The city (BT-37)."),
                new("postCode", "text", "The post code (BT-38)."),
                new("countrySubdivision", "text", "The country subdivision (BT-39)."),
            ]),
            new("contact", "A contact (BG-6, BG-9).", [
                new("name", "text", "The contact point (BT-41, BT-56)."),
                new("phone", "text", "The telephone number (BT-42, BT-57)."),
                new("email", "text", "The e-mail address (BT-43, BT-58)."),
            ]),
            new("payee", "The payee (BG-10).", [
                new("name", "requiredText", "The payee name (BT-59).", true),
                new("identifier", "identifier", "The payee identifier (BT-60) and its scheme."),
                new("legalRegistrationId", "identifier", "The payee legal registration identifier (BT-61) and its scheme."),
            ]),
            new("taxRepresentative", "The seller tax representative (BG-11).", [
                new("name", "requiredText", "The tax representative's name (BT-62).", true),
                new("vatId", "requiredText", "The tax representative's VAT identifier (BT-63).", true),
                new("address", "address", "The tax representative's postal address (BG-12).", true),
            ]),
            new("deliverTo", "The deliver-to party and address (BG-13, BG-15).", [
                new("name", "text", "The deliver-to party name (BT-70)."),
                new("locationId", "identifier", "The deliver-to location identifier (BT-71) and its scheme."),
                new("address", "address", "The deliver-to address (BG-15)."),
            ]),
            new("period", "A period (BG-14, BG-26).", [
                new("start", "date", "The start date (BT-73, BT-134)."),
                new("end", "date", "The end date (BT-74, BT-135)."),
            ]),
            new("payment", "The payment instructions (BG-16).", [
                new("meansCode", "meansCode", "The payment means code (BT-81), UNTDID 4461, such as 58 for a SEPA credit transfer.", true),
                new("meansText", "text", "The payment means text (BT-82)."),
                new("remittanceInformation", "text", "The remittance information (BT-83)."),
                new("creditTransfers", "[creditTransfer", "The credit transfers (BG-17)."),
                new("directDebit", "directDebit", "The direct debit (BG-19)."),
                new("card", "card", "The payment card information (BG-18)."),
            ]),
            new("creditTransfer", "A credit transfer (BG-17).", [
                new("accountId", "requiredText", "The payment account identifier (BT-84), such as an IBAN.", true),
                new("accountName", "text", "The payment account name (BT-85)."),
                new("serviceProviderId", "text", "The payment service provider identifier (BT-86), such as a BIC."),
            ]),
            new("directDebit", "A direct debit (BG-19).", [
                new("mandateReference", "text", "The mandate reference identifier (BT-89)."),
                new("creditorId", "text", "The bank assigned creditor identifier (BT-90)."),
                new("debitedAccountId", "text", "The debited account identifier (BT-91)."),
                new("debitedAccountName", "text", "The debited account name (ZUGFeRD 2.5 EXTENDED)."),
                new("debtorServiceProviderId", "text",
                    "The debtor's payment service provider identifier (ZUGFeRD 2.5 EXTENDED)."),
            ]),
            new("card", "The payment card information (BG-18).", [
                new("accountNumber", "requiredText", "The payment card primary account number (BT-87), usually only the last digits.", true),
                new("holderName", "text", "The payment card holder name (BT-88)."),
                new("network", "text", "The card network, such as VISA."),
            ]),
            new("vat", "A VAT category (BG-23, BT-95, BT-102, BG-30). The rate is required for S, L, M and B, " +
                "is 0 when left out for the other categories, and is none for O; on a GROUP or INFORMATION line " +
                "it may be left out for every category and then stays unset.", [
                new("category", "vatCategory", "The VAT category code (BT-95, BT-102, BT-151), UNTDID 5305.", true),
                new("rate", "decimal", "The VAT rate in percent (BT-96, BT-103, BT-152)."),
                new("exemptionReason", "text", "The VAT exemption reason text (BT-120)."),
                new("exemptionReasonCode", "text", "The VAT exemption reason code (BT-121), such as VATEX-EU-AE."),
            ]),
            new("allowanceCharge", "A document level allowance (BG-20) or charge (BG-21).", [
                new("isCharge", "boolean", "true for a charge (BG-21), false for an allowance (BG-20).", true),
                new("amount", "decimal", "The amount (BT-92, BT-99).", true),
                new("vat", "vat", "The VAT category (BT-95, BT-102).", true),
                new("baseAmount", "decimal", "The base amount (BT-93, BT-100)."),
                new("percentage", "decimal", "The percentage (BT-94, BT-101)."),
                new("reason", "text", "The reason (BT-97, BT-104)."),
                new("reasonCode", "text", "The reason code (BT-98, BT-105), UNTDID 5189 or 7161."),
            ]),
            new("lineAllowanceCharge", "A line allowance (BG-27) or charge (BG-28).", [
                new("isCharge", "boolean", "true for a line charge (BG-28), false for a line allowance (BG-27).", true),
                new("amount", "decimal", "The amount (BT-136, BT-141).", true),
                new("baseAmount", "decimal", "The base amount (BT-137, BT-142)."),
                new("percentage", "decimal", "The percentage (BT-138, BT-143)."),
                new("reason", "text", "The reason (BT-139, BT-144)."),
                new("reasonCode", "text", "The reason code (BT-140, BT-145)."),
            ]),
            new("cashDiscount", "A cash discount for early payment (BG-35, EN 16931-1:2026).", [
                new("endDate", "date", "The last day the discount applies (BT-170).", true),
                new("percent", "decimal", "The discount percentage (BT-171)."),
                new("amount", "decimal", "The discount amount (BT-172)."),
            ]),
            new("lateInterest", "Interest for late payment (BG-36, EN 16931-1:2026).", [
                new("startDate", "date", "The first day the interest applies (BT-181).", true),
                new("yearlyPercent", "decimal", "The yearly interest percentage (BT-182)."),
                new("amount", "decimal", "The interest amount (BT-183)."),
            ]),
            new("thirdPartyCharge",
                "A charge collected for a third party (BT-179, EN 16931-1:2026); outside the VAT breakdown.", [
                new("amount", "decimal", "The amount of the charge (BT-179).", true),
                new("description", "text", "What the charge is for."),
            ]),
            new("financialAdjustment", "A financial adjustment of the ZUGFeRD 2.5 EXTENDED profile.", [
                new("reason", "requiredText", "The reason of the adjustment.", true),
                new("amount", "decimal", "The amount of the adjustment.", true),
            ]),
            new("classification", "An item classification (BT-158).", [
                new("code", "requiredText", "The item classification code (BT-158).", true),
                new("listId", "requiredText", "The classification list identifier (BT-158-1), UNTDID 7143.", true),
                new("listVersion", "text", "The classification list version (BT-158-2)."),
            ]),
            new("attribute", "An item attribute (BG-32).", [
                new("name", "text", "The item attribute name (BT-160). " +
                    "Required on a regular line; optional on a group or information line (ZUGFeRD 2.5 EXTENDED)."),
                new("value", "text", "The item attribute value (BT-161). " +
                    "Required on a regular line; optional on a group or information line (ZUGFeRD 2.5 EXTENDED)."),
            ]),
            new("line", "An invoice line (BG-25).", [
                new("id", "text", "The invoice line identifier (BT-126); numbered from 1 when left out."),
                new("parentLineId", "text", "The parent line identifier of a sub-line (ZUGFeRD 2.4 EXTENDED)."),
                new("statusCode", "text", "The line status code (EXTENDED)."),
                new("subtype", "subtype", "The line subtype (EXTENDED)."),
                new("note", "text", "The invoice line note (BT-127)."),
                new("name", "requiredText", "The item name (BT-153).", true),
                new("description", "text", "The item description (BT-154)."),
                new("sellerItemId", "text", "The seller's item identifier (BT-155)."),
                new("buyerItemId", "text", "The buyer's item identifier (BT-156)."),
                new("standardItemId", "identifier", "The item standard identifier (BT-157) and its scheme, such as 0160 for a GTIN."),
                new("classifications", "[classification", "The item classifications (BT-158)."),
                new("originCountry", "text", "The item country of origin (BT-159)."),
                new("manufacturer", "party", "The manufacturer of the item (ZUGFeRD 2.5 EXTENDED)."),
                new("attributes", "[attribute", "The item attributes (BG-32)."),
                new("itemSeller", "lineSeller", "The vendor of the line (EXTENDED, EXT-FR-FE-164 to EXT-FR-FE-177), as a French multi-vendor or bidirectional invoice names it."),
                new("taxPointDateCode", "taxPointDateCode", "The VAT point date code of the line (EXTENDED, EXT-FR-FE-180), UNTDID 2005, with the values of the VAT point date code of the invoice."),
                new("objectIdentifier", "identifier", "The invoice line object identifier (BT-128) and its scheme."),
                new("additionalObjectIdentifiers", "[identifier", "Further line object identifiers (BT-128) with their schemes (EXTENDED), such as AFL and AVV on a French GROUP line."),
                new("buyerAccountingReference", "text", "The invoice line buyer accounting reference (BT-133)."),
                new("withoutAmounts", "boolean", "true when a group or information line leaves out its quantity, prices, VAT category and net amount (ZUGFeRD 2.5 EXTENDED); " +
                    "the required amount terms then hold placeholders that are not written."),
                new("quantity", "decimal", "The invoiced quantity (BT-129).", true),
                new("unitCode", "requiredText", "The unit of measure code (BT-130), UN/ECE Recommendation 20, such as HUR or C62.", true),
                new("netPrice", "decimal", "The item net price (BT-146).", true),
                new("baseQuantity", "decimal", "The item price base quantity (BT-149)."),
                new("grossPrice", "decimal", "The item gross price (BT-148)."),
                new("priceDiscount", "decimal", "The item price discount (BT-147)."),
                new("allowancesAndCharges", "[lineAllowanceCharge", "The line allowances (BG-27) and charges (BG-28)."),
                new("vat", "vat", "The line VAT information (BG-30); the rate may be left out on a GROUP or INFORMATION line.", true),
                new("netAmount", "decimal", "The stated net amount (BT-131) of a GROUP or INFORMATION line (EXTENDED), " +
                    "such as the sum of its sub-lines; an error on a regular line, whose net amount is calculated."),
                new("period", "period", "The invoice line period (BG-26)."),
                new("deliverTo", "deliverTo", "The deliver-to party and address of the line; EN 16931-1:2026 only."),
                new("deliveryDate", "date", "The actual delivery date of the line; EN 16931-1:2026 only."),
                new("orderLineReference", "text", "The referenced purchase order line reference (BT-132)."),
                new("vatAmount", "decimal", "The VAT amount of the line in the invoice currency (EXTENDED, EXT-FR-FE-181)."),
                new("vatAmountInTaxCurrency", "decimal", "The VAT amount of the line in the VAT accounting currency (EXTENDED, EXT-FR-FE-182)."),
                new("grossAmount", "decimal", "The total of the line with VAT (EXTENDED, EXT-FR-FE-184)."),
                new("precedingInvoice", "precedingInvoice", "The invoice that the line corrects or credits (EXTENDED, EXT-FR-FE-136 and EXT-FR-FE-138)."),
            ]),
            new("italy", "The Italian data of a FatturaPA invoice that has no EN 16931 term (Invoice.Italy).", [
                new("documentType", "text", "The document type (TipoDocumento) to write instead of the one of the type code, such as TD24 or TD17."),
                new("withholdingTaxes", "[withholdingTax", "The withholding taxes (DatiRitenuta)."),
                new("withholdingLineIds", "[requiredText",
                    "The identifiers (BT-126) of the lines subject to the withholding tax; left out for " +
                    "every counted line, empty for none."),
                new("pensionFunds", "[pensionFund", "The pension fund contributions (DatiCassaPrevidenziale)."),
                new("documentDiscounts", "[documentDiscount", "The document-level discounts and surcharges (ScontoMaggiorazione), for information."),
                new("projectCode", "text", "The project code (CodiceCUP)."),
                new("tenderCode", "text", "The tender code (CodiceCIG)."),
                new("frameworkAgreement", "text", "The framework agreement (DatiConvenzione, IdDocumento)."),
                new("workProgressPhases", "[integer", "The phases of the progress of works (DatiSAL, RiferimentoFase)."),
                new("transport", "italyTransport", "The transport data beyond the delivery date and address (DatiTrasporto)."),
                new("vehicle", "italyVehicle", "A new means of transport sold within the EU (DatiVeicoli)."),
                new("instalments", "[instalment", "The instalments after the first payment detail (DettaglioPagamento)."),
            ]),
            new("withholdingTax", "A withholding tax (DatiRitenuta).", [
                new("type", "requiredText", "The type (TipoRitenuta), RT01 to RT06.", true),
                new("rate", "decimal", "The rate in percent (AliquotaRitenuta).", true),
                new("amount", "decimal", "The amount withheld (ImportoRitenuta).", true),
                new("paymentReason", "requiredText", "The reason of the payment of form 770 (CausalePagamento), such as A.", true),
            ]),
            new("pensionFund", "A pension fund contribution (DatiCassaPrevidenziale); the invoice also carries it as a document-level charge (BG-21).", [
                new("type", "requiredText", "The fund (TipoCassa), TC01 to TC22.", true),
                new("rate", "decimal", "The contribution rate in percent (AlCassa).", true),
                new("amount", "decimal", "The contribution (ImportoContributoCassa).", true),
                new("taxableBase", "decimal", "The amount the contribution is calculated on (ImponibileCassa)."),
                new("vat", "vat", "The VAT category of the contribution: its rate (AliquotaIVA) and, without VAT, its nature (Natura).", true),
                new("withheld", "boolean", "true when the contribution is subject to the withholding tax (Ritenuta SI)."),
                new("administrationReference", "text", "The administrative reference of the seller (RiferimentoAmministrazione)."),
            ]),
            new("documentDiscount", "A document-level discount or surcharge of FatturaPA (ScontoMaggiorazione).", [
                new("isSurcharge", "boolean", "true for a surcharge (MG), false for a discount (SC).", true),
                new("percentage", "decimal", "The percentage (Percentuale)."),
                new("amount", "decimal", "The amount (Importo)."),
            ]),
            new("italyTransport", "The transport data of FatturaPA (DatiTrasporto).", [
                new("means", "text", "The means of transport (MezzoTrasporto)."),
                new("reason", "text", "The reason of the transport (CausaleTrasporto)."),
                new("packages", "integer", "The number of packages (NumeroColli)."),
                new("description", "text", "The description of the goods (Descrizione)."),
                new("weightUnit", "text", "The unit of the weights (UnitaMisuraPeso)."),
                new("grossWeight", "decimal", "The gross weight (PesoLordo)."),
                new("netWeight", "decimal", "The net weight (PesoNetto)."),
                new("collectedAt", "dateTime", "When the goods were collected (DataOraRitiro)."),
                new("transportStart", "date", "The date the transport started (DataInizioTrasporto)."),
                new("deliveryTerms", "text", "The delivery terms (TipoResa), an Incoterms code such as DAP."),
            ]),
            new("italyVehicle", "A new means of transport sold within the EU (DatiVeicoli).", [
                new("firstRegistration", "date", "The date of the first registration (Data).", true),
                new("distance", "requiredText", "The distance travelled or the hours of use (TotalePercorso).", true),
            ]),
            new("instalment", "An instalment of FatturaPA (a further DettaglioPagamento).", [
                new("method", "requiredText", "The payment method (ModalitaPagamento), such as MP05.", true),
                new("dueDate", "date", "The due date (DataScadenzaPagamento)."),
                new("amount", "decimal", "The amount (ImportoPagamento).", true),
            ]),
            new("poland", "The Polish data of an FA(3) invoice that has no EN 16931 term (Invoice.Poland).", [
                new("splitPayment", "boolean", "true when the split payment mechanism applies (P_18A)."),
                new("cashAccounting", "boolean", "true when the seller uses the cash accounting method (P_16)."),
                new("marginScheme", "marginScheme", "The margin scheme (PMarzy); none when left out."),
                new("correctionReason", "text", "The reason of a correction (PrzyczynaKorekty)."),
                new("correctionType", "integer", "The type of a correction (TypKorekty): 1, 2 or 3."),
                new("linesBeforeCorrection", "[line", "The lines of a correction as they were before it (FaWiersz with StanPrzed)."),
                new("prepaymentInvoices", "[prepaymentInvoice", "The prepayment invoices that a settlement invoice settles (FakturaZaliczkowa)."),
                new("thirdParties", "[thirdParty", "The third parties other than the recipient of the delivery (Podmiot3)."),
                new("bankNames", "bankNames", "The names of the banks (NazwaBanku) by the account number of a credit transfer (BT-84), without spaces."),
            ]),
            new("prepaymentInvoice", "A prepayment invoice that a settlement invoice settles (FakturaZaliczkowa): " +
                "its KSeF number or its number outside KSeF.", [
                new("ksefNumber", "text", "The KSeF number of the prepayment invoice (NrKSeFFaZaliczkowej)."),
                new("number", "text", "The number of a prepayment invoice outside KSeF (NrFaZaliczkowej)."),
            ]),
            new("thirdParty", "A third party of an FA(3) invoice (Podmiot3).", [
                new("name", "requiredText", "The name (Nazwa).", true),
                new("role", "integer", "The role (Rola), such as 1 for a factor or 6 for a payer.", true),
                new("nip", "text", "The Polish tax number (NIP); none (BrakID) when left out."),
                new("address", "address", "The address (Adres)."),
            ]),
            new("lineSeller", "The vendor of an invoice line (EXTENDED); every term is optional.", [
                new("name", "text", "The name of the vendor (EXT-FR-FE-164)."),
                new("identifier", "identifier", "The identifier of the vendor (EXT-FR-FE-165, " +
                    "EXT-FR-FE-166) and its scheme."),
                new("legalRegistrationId", "identifier", "The legal registration identifier of the vendor (EXT-FR-FE-167) and its scheme."),
                new("vatId", "text", "The VAT identifier of the vendor (EXT-FR-FE-168)."),
                new("address", "address", "The postal address of the vendor; its country code is EXT-FR-FE-177."),
            ]),
        ];

        /// <summary>Per definition and property name, the JSON Schema type of the property and its description.</summary>
        internal static readonly Dictionary<(string Type, string Name), (string Type, string Description)> Descriptions =
            Objects.Prepend(Root).SelectMany(o => o.Properties.Select(p =>
                    new KeyValuePair<(string Type, string Name), (string Type, string Description)>(
                        (o.Name, p.Name), (p.Type, p.Description))))
                .Concat([
                    new KeyValuePair<(string Type, string Name), (string Type, string Description)>(("identifier", "value"), ("requiredText", "The identifier.")),
                    new KeyValuePair<(string Type, string Name), (string Type, string Description)>(("identifier", "scheme"), ("text", "The scheme identifier.")),
                ])
                .ToDictionary(e => e.Key, e => e.Value);

        /// <summary>Each definition's properties with their types, and whether it also reads a plain text.</summary>
        internal static readonly Dictionary<string, (IReadOnlyList<(string Name, string Type)> Properties, bool OrText)> Shapes = BuildShapes();
    }
}
