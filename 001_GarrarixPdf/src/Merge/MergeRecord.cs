using System.Globalization;
using System.Text.Json;

namespace Garrarix.Pdf.Merge;

/// <summary>One record of a merge batch: its fields by name, in column order.</summary>
/// <remarks>
/// A merge record is one row (spreadsheet) or one array element (a JSON array) of a
/// batch. Its field names are the merge fields a template may reference, so their
/// output spelling is kept as written. Matching is exact first and then
/// ordinal-ignore-case.
/// </remarks>
public sealed class MergeRecord : IReadOnlyDictionary<string, object?>
{
    /// <summary>
    /// _names and _values run in parallel, by column position. _index maps each exact name to that
    /// position.
    /// </summary>
    private readonly string[] _names;
    private readonly object?[] _values;
    private readonly Dictionary<string, int> _index;

    /// <summary>A record whose fields are <paramref name="fields"/>, in order, numbered
    /// <paramref name="number"/>.</summary>
    /// <remarks>
    /// Values are normalised: a JSON string, boolean or null becomes its .NET value, a
    /// JSON number a <see cref="decimal"/> (or a <see cref="double"/> where it does not
    /// fit), an <see cref="int"/> or <see cref="long"/> a <see cref="decimal"/>, and a
    /// <see cref="float"/> a <see cref="double"/>. A later field with exactly the same
    /// name replaces the earlier one's value.
    /// </remarks>
    public MergeRecord(IEnumerable<KeyValuePair<string, object?>> fields, int number = 0)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentOutOfRangeException.ThrowIfNegative(number);

        var names = new List<string>();
        var values = new List<object?>();
        // The ordinal comparer makes the dictionary answer exact matches only. Case-blind matches
        // go through the scan in IndexOf.
        _index = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (name, value) in fields)
        {
            // A null name is reported against the fields argument, since that is what the caller
            // passed.
            ArgumentNullException.ThrowIfNull(name, nameof(fields));
            var normalised = Normalize(value);
            // A repeated exact name keeps the first occurrence's column position and takes the
            // later value. Names differing only in case stay separate fields.
            if (_index.TryGetValue(name, out var existing))
            {
                values[existing] = normalised;
            }
            else
            {
                _index[name] = names.Count;
                names.Add(name);
                values.Add(normalised);
            }
        }
        // The lists are copied into arrays, and the record does not change after construction.
        _names = [.. names];
        _values = [.. values];
        Number = number;
    }

    /// <summary>This record's place in its batch.</summary>
    public int Number { get; }

    /// <summary>Every field, in the order the source gave the columns.</summary>
    public IEnumerable<string> Keys => _names;

    /// <summary>Every field's value, in column order.</summary>
    public IEnumerable<object?> Values => _values;

    /// <summary>How many fields the record has.</summary>
    public int Count => _names.Length;

    /// <summary>The value of a field by exact name, or the first field matching it
    /// without regard to case.</summary>
    /// <exception cref="KeyNotFoundException">No field by that name.</exception>
    /// <remarks>Use <see cref="Get"/> where a missing field is expected rather than a
    /// bug.</remarks>
    public object? this[string key] =>
        TryGetValue(key, out var value)
            ? value
            : throw new KeyNotFoundException($"The record has no field named \"{key}\".");

    /// <summary>One parsed merge record: a JSON object's properties in document order.</summary>
    /// <remarks>
    /// The record keeps its own copies of the property values, so it is unaffected by
    /// the JSON document it came from being disposed. Nested objects and arrays keep
    /// their structure and are returned from <see cref="Get"/> as
    /// <see cref="JsonElement"/>s.
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="json"/> is not an object.
    /// </exception>
    public static MergeRecord FromJson(JsonElement json, int number = 0)
    {
        if (json.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException(
                $"A record is a JSON object, not {json.ValueKind}.", nameof(json));
        }
        return new MergeRecord(
            json.EnumerateObject().Select(p => new KeyValuePair<string, object?>(p.Name, p.Value.Clone())),
            number);
    }

    /// <summary>The field's value, or null when there is no such field.</summary>
    /// <param name="field">A column name or a dotted path into a nested object
    /// (<c>addressee.name</c>), matched exactly before case-blind.</param>
    public object? Get(string field)
    {
        ArgumentNullException.ThrowIfNull(field);
        return Resolve(field, out var value) ? value : null;
    }

    /// <summary>True when the record carries the field at all, whatever its value.</summary>
    public bool Has(string field)
    {
        ArgumentNullException.ThrowIfNull(field);
        return Resolve(field, out _);
    }

    /// <summary>True when the field is absent, null, or — for a text value — whitespace.
    /// A number or a boolean is never empty.</summary>
    public bool IsEmpty(string field) => string.IsNullOrWhiteSpace(Text(field));

    /// <summary>The field's value as merged into a template.</summary>
    /// <remarks>
    /// Null becomes null and booleans become <c>true</c> / <c>false</c>. Numbers and
    /// other formattable values use their general format in
    /// <paramref name="culture"/> — invariant by default. A structured value comes back
    /// as its JSON text.
    /// </remarks>
    public string Text(string field, CultureInfo? culture = null) => ToText(Get(field), culture);

    /// <summary>This record with a field appended, or overwritten when a field with
    /// exactly that name already exists.</summary>
    public MergeRecord With(string field, object? value)
    {
        ArgumentNullException.ThrowIfNull(field);
        // Rebuilding through the constructor gives With the same duplicate rule. An exact-name
        // match is overwritten in place, and a case-only match becomes a new field. Re-normalising
        // existing values leaves them unchanged.
        return new MergeRecord([.. this, new KeyValuePair<string, object?>(field, value)], Number);
    }

    /// <summary>True when the record has the field, matched exactly then ignoring case.</summary>
    public bool ContainsKey(string key) => IndexOf(key) >= 0;

    /// <summary>The field's value, matched exactly then ignoring case.</summary>
    public bool TryGetValue(string key, out object? value)
    {
        var index = IndexOf(key);
        value = index >= 0 ? _values[index] : null;
        return index >= 0;
    }

    /// <summary>The record's fields, each as its name (as written) and its value,
    /// in column order.</summary>
    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
    {
        for (var i = 0; i < _names.Length; i++)
        {
            yield return new KeyValuePair<string, object?>(_names[i], _values[i]);
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Writes the record as a JSON object.</summary>
    public void WriteTo(Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.WriteStartObject();
        for (var i = 0; i < _names.Length; i++)
        {
            writer.WritePropertyName(_names[i]);
            WriteValue(writer, _values[i]);
        }
        writer.WriteEndObject();
    }

    /// <summary>The record header, <c>Record 3 (name, title, level)</c>.</summary>
    public override string ToString() =>
        $"Record {Number} ({string.Join(", ", _names)})";

    /// <summary>One merge value's text.</summary>
    internal static string? ToText(object? value, CultureInfo? culture = null) =>
        value switch
        {
            null => null,
            string text => text,
            bool flag => flag ? "true" : "false",
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
            JsonElement element => element.GetRawText(),
            IFormattable formattable => formattable.ToString(null, culture ?? CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

    internal static void WriteValue(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                return;
            case string text:
                writer.WriteStringValue(text);
                return;
            case bool flag:
                writer.WriteBooleanValue(flag);
                return;
            case decimal number:
                writer.WriteNumberValue(number);
                return;
            // Utf8JsonWriter rejects NaN and infinities as numbers, so those fall through to the
            // default case and are written as strings such as "NaN".
            case double number when double.IsFinite(number):
                writer.WriteNumberValue(number);
                return;
            // A record's own values never reach the int and long cases, because Normalize turns
            // both into decimal.
            case int number:
                writer.WriteNumberValue(number);
                return;
            case long number:
                writer.WriteNumberValue(number);
                return;
            case JsonElement element:
                element.WriteTo(writer);
                return;
            default:
                // Any other type is written as its invariant-culture text.
                writer.WriteStringValue(ToText(value));
                return;
        }
    }

    /// <summary>A value brought onto the record's shapes: JSON numbers as
    /// <see cref="decimal"/> (falling back to <see cref="double"/>), JSON scalars as
    /// their .NET values, and integers as <see cref="decimal"/>.</summary>
    private static object? Normalize(object? value) =>
        value switch
        {
            null => null,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            JsonElement { ValueKind: JsonValueKind.Number } element =>
                element.TryGetDecimal(out var number) ? number : element.GetDouble(),
            JsonElement { ValueKind: JsonValueKind.True } => true,
            JsonElement { ValueKind: JsonValueKind.False } => false,
            JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
            int number => (decimal)number,
            long number => (decimal)number,
            float number => (double)number,
            _ => value,
        };

    /// <summary>The index of a column by exact name, or the first one matching it
    /// without regard to case.</summary>
    private int IndexOf(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (_index.TryGetValue(key, out var index))
        {
            return index;
        }
        // Case-blind lookup is a linear scan, and the first field in column order wins. With
        // "Name" and "NAME", the key "name" finds "Name".
        for (var i = 0; i < _names.Length; i++)
        {
            if (string.Equals(_names[i], key, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>A column by exact name, then ignoring case; otherwise a dotted path
    /// through nested objects — a whole-name match always winning over the split.</summary>
    private bool Resolve(string path, out object? value)
    {
        if (TryGetValue(path, out value))
        {
            return true;
        }

        var dot = path.IndexOf('.', StringComparison.Ordinal);
        if (dot <= 0 || !TryGetValue(path[..dot], out var head))
        {
            value = null;
            return false;
        }
        foreach (var step in path[(dot + 1)..].Split('.'))
        {
            // Only objects are walked. A step into an array, or past a scalar, ends the lookup as
            // not found.
            if (head is not JsonElement { ValueKind: JsonValueKind.Object } element
                || !TryProperty(element, step, out var child))
            {
                value = null;
                return false;
            }
            // Each step is normalised so a nested value has the same shape as a top-level one: a
            // string, decimal or bool. An object stays a JsonElement so the next step can descend.
            head = Normalize(child);
        }
        value = head;
        return true;
    }

    /// <summary>A JSON object's property by exact name, then ignoring case.</summary>
    private static bool TryProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.TryGetProperty(name, out value))
        {
            return true;
        }
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        return false;
    }
}
