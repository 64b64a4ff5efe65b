using System.Buffers;
using System.Globalization;
using System.Text.Json;
using Garrarix.Pdf.EInvoice;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Finds an invoice inside a template's <c>Render</c> argument, the same argument the letter engine
/// reads, and writes the copy the e-invoice form fields read: InvoiceJson's camelCase names with the
/// temporal values as "yyyy-MM-dd".
/// </summary>
/// <remarks>
/// The invoice object is <c>{"einvoice": {...}}</c> or that object on its own. The plain form is
/// recognised by being an object holding the invoice's own fields: number, seller, buyer and lines.
/// A .NET object is written to JSON first, shaped by the types the invoice form declares.
/// </remarks>
internal static class InvoiceFormData
{
    // How deep Plain follows nested maps and lists before it writes an empty object.
    private const int MaxPlainDepth = 16;

    /// <summary>
    /// The invoice inside <paramref name="data"/> and its path: "einvoice" for the wrapped form,
    /// empty for the plain one; null when there is none.
    /// </summary>
    public static (JsonElement Element, string Path)? Find(object? data) => data switch
    {
        JsonElement json => FindInJson(json),
        System.Text.Json.Nodes.JsonNode node => FindInJson(InvoiceJson.ToElement(node)),
        null or string or bool => null,
        _ when TemplateValues.IsReadable(data) && TemplateValues.Items(data) is null =>
            TemplateValues.Member(data, "einvoice", out _) is { } wrapped
                ? (ToElement(wrapped, "invoice"), "einvoice")
                : LooksLikeInvoice(data)
                    ? (ToElement(data, "invoice"), string.Empty)
                    : null,
        _ => null,
    };

    private static (JsonElement Element, string Path)? FindInJson(JsonElement json)
    {
        // A JSON array or scalar holds no invoice in either form.
        if (json.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // An "einvoice" holding JSON null counts as absent, and the object is then tested as the
        // plain form.
        if (json.TryGetProperty("einvoice", out JsonElement wrapped) && wrapped.ValueKind is not JsonValueKind.Null)
        {
            return (wrapped, "einvoice");
        }

        return InvoiceJson.LooksLikeInvoice(json) ? (json, string.Empty) : null;
    }

    // The four properties that mark the plain shape as an invoice.
    private static bool LooksLikeInvoice(object data)
    {
        foreach (string name in (ReadOnlySpan<string>)["number", "seller", "buyer", "lines"])
        {
            // Only presence counts: a member that is there but null still marks the shape as an
            // invoice. The first missing name ends the test.
            TemplateValues.Member(data, name, out bool found);
            if (!found)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// <paramref name="value"/> as JSON shaped by <paramref name="type"/>: a type starting with '[' is
    /// a list of its item type, a form type writes the properties the form declares, "date" and
    /// "time" write ISO strings, and anything else is written by its own .NET type.
    /// </summary>
    internal static JsonElement ToElement(object? value, string type)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // The writer is disposed, and so flushed, before the buffer is parsed. Reading
        // WrittenMemory inside this block could see a partial document.
        using (var json = new Utf8JsonWriter(buffer))
        {
            Write(json, TemplateValues.Normalize(value), type);
        }

        using JsonDocument document = JsonDocument.Parse(buffer.WrittenMemory);
        // Disposing the document returns its pooled memory, so the root is cloned to outlive it.
        return document.RootElement.Clone();
    }

    private static void Write(Utf8JsonWriter json, object? value, string type)
    {
        switch (value)
        {
            // These are written as they are, whatever the type asks for.
            case null:
                json.WriteNullValue();
                return;
            case JsonElement element:
                element.WriteTo(json);
                return;
            case System.Text.Json.Nodes.JsonNode node:
                node.WriteTo(json);
                return;
        }

        // A list type names its item type after the '['; every item is written against it.
        if (type.StartsWith('['))
        {
            if (TemplateValues.Items(value) is { } items)
            {
                // The item type drops the trailing '+' marks and the leading '[', so "[line+"
                // gives "line".
                string item = type.TrimEnd('+')[1..];
                json.WriteStartArray();
                foreach (object? element in items)
                {
                    Write(json, element, item);
                }

                json.WriteEndArray();
                return;
            }

            // A value that is no list is written by its own type.
            Plain(json, value, 0);
            return;
        }

        // A form type writes the form's own properties; a scalar form takes a string as it is.
        if (InvoiceJson.FormProperties(type, out bool scalar) is { } properties)
        {
            if (value is string text && scalar)
            {
                json.WriteStringValue(text);
                return;
            }

            // A form-typed value that is neither a scalar string nor an object falls through to
            // the date, time and plain branches.
            if (IsObject(value))
            {
                json.WriteStartObject();
                foreach ((string jsonName, string propertyType) in properties)
                {
                    object? member = TemplateValues.Member(value, jsonName, out bool found);
                    // A missing or null member is left out rather than written as null. Members
                    // the form does not declare are never written.
                    if (found && member is not null)
                    {
                        json.WritePropertyName(jsonName);
                        Write(json, member, propertyType);
                    }
                }

                json.WriteEndObject();
                return;
            }
        }

        if (type == "date" && Date(value) is { } day)
        {
            json.WriteStringValue(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            return;
        }

        if (type == "time" && Time(value) is { } time)
        {
            // Fractions of a second are dropped.
            json.WriteStringValue(time.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            return;
        }

        // Anything else is written by its own .NET type.
        Plain(json, value, 0);
    }

    /// <summary>
    /// A DateTimeOffset gives the time on its own offset's clock, not its UTC time.
    /// </summary>
    private static TimeOnly? Time(object value) => value switch
    {
        TimeOnly time => time,
        DateTime date => TimeOnly.FromDateTime(date),
        DateTimeOffset offset => TimeOnly.FromDateTime(offset.DateTime),
        _ => null,
    };

    // A template model or a string-keyed map: what a form type writes property by property.
    private static bool IsObject(object value) =>
        value is ITemplateModel || value is System.Collections.IDictionary or IReadOnlyDictionary<string, object?> or IDictionary<string, object?>;

    /// <summary>
    /// A DateTimeOffset gives the date on its own offset's clock, not its UTC date.
    /// </summary>
    private static DateOnly? Date(object value) => value switch
    {
        DateOnly date => date,
        DateTime dateTime => DateOnly.FromDateTime(dateTime),
        DateTimeOffset offset => DateOnly.FromDateTime(offset.DateTime),
        _ => null,
    };

    /// <summary>
    /// Writes <paramref name="value"/> by its own .NET type, following maps and lists up to
    /// <see cref="MaxPlainDepth"/>.
    /// </summary>
    private static void Plain(Utf8JsonWriter json, object? value, int depth)
    {
        // Normalized before any of the type tests below sees it.
        value = TemplateValues.Normalize(value);

        switch (value)
        {
            case null:
                json.WriteNullValue();
                return;
            case JsonElement element:
                element.WriteTo(json);
                return;
            case System.Text.Json.Nodes.JsonNode node:
                node.WriteTo(json);
                return;
            case string text:
                json.WriteStringValue(text);
                return;
            case bool flag:
                json.WriteBooleanValue(flag);
                return;
            // JSON has no NaN or infinity, so non-finite values are not written as numbers here.
            case double real when double.IsFinite(real):
                json.WriteNumberValue(real);
                return;
            case float single when float.IsFinite(single):
                json.WriteNumberValue(single);
                return;
            case byte[] bytes:
                json.WriteBase64StringValue(bytes);
                return;
            case Enum member:
                // An enum is written by name. A value with no defined name writes its number as
                // text.
                json.WriteStringValue(member.ToString());
                return;
            case DateOnly date:
                json.WriteStringValue(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                return;
            case DateTime or DateTimeOffset:
                // Unlike the "date" form type, the round-trip "O" format keeps the time and the
                // offset.
                json.WriteStringValue(((IFormattable)value).ToString("O", CultureInfo.InvariantCulture));
                return;
        }

        // Ahead of the object branch, so a decimal the engine recognises is written as a number.
        if (TemplateValues.TryDecimal(value, out decimal number))
        {
            json.WriteNumberValue(number);
            return;
        }

        // A template model is not written member by member here; only a form type in Write does
        // that. Depth starts at 0, so 16 levels of nesting are followed before an empty object
        // stands in.
        if (depth < MaxPlainDepth && IsObject(value) && value is not ITemplateModel)
        {
            // Entries filters to string names and handles every interface this check is drawn from.
            json.WriteStartObject();
            foreach ((string name, object? entry) in Entries(value))
            {
                json.WritePropertyName(name);
                Plain(json, entry, depth + 1);
            }

            json.WriteEndObject();
            return;
        }

        if (depth < MaxPlainDepth && TemplateValues.Items(value) is { } items)
        {
            json.WriteStartArray();
            foreach (object? item in items)
            {
                Plain(json, item, depth + 1);
            }

            json.WriteEndArray();
            return;
        }

        // Anything else, or anything past MaxPlainDepth, is an empty object.
        json.WriteStartObject();
        json.WriteEndObject();
    }

    // Entries whose key is not a string are dropped: a JSON field's name is a string.
    private static IEnumerable<(string Name, object? Value)> Entries(object map)
    {
        switch (map)
        {
            // The generic map interfaces are tested first. Only the non-generic IDictionary can
            // carry keys that are not strings.
            case IReadOnlyDictionary<string, object?> typed:
                foreach (KeyValuePair<string, object?> entry in typed)
                {
                    yield return (entry.Key, entry.Value);
                }

                yield break;
            case IDictionary<string, object?> generic:
                foreach (KeyValuePair<string, object?> entry in generic)
                {
                    yield return (entry.Key, entry.Value);
                }

                yield break;
            case System.Collections.IDictionary dictionary:
                foreach (System.Collections.DictionaryEntry entry in dictionary)
                {
                    if (entry.Key is string name)
                    {
                        yield return (name, entry.Value);
                    }
                }

                yield break;
        }
    }
}
