/*
 * Converts values from JSON documents, JSON nodes, dictionaries, template models and plain .NET
 * values into one common form for template evaluation. Normalize turns JSON leaves into strings,
 * numbers, booleans or null. Member and Index look inside containers and normalize what they
 * return, and Items yields normalized elements for loops. Truthy decides conditions, Text renders
 * output, and Same and Compare test equality and order, treating numbers of different types by
 * value.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garrarix.Pdf.Templates;

internal static class TemplateValues
{
    /// <summary>
    /// A JSON number becomes a decimal when it fits, so 0.1 stays exactly 0.1, and falls back to
    /// double when it is outside decimal range. JSON objects and arrays stay JsonElement. A
    /// JsonValue is tried type by type in the order shown, and its JSON text is the last resort.
    /// </summary>
    public static object? Normalize(object? value) => value switch
    {
        JsonElement e => e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.TryGetDecimal(out var d) ? d : e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => e
        },
        JsonValue v => v.TryGetValue<JsonElement>(out var e) ? Normalize(e)
            : v.TryGetValue<string>(out var s) ? s
            : v.TryGetValue<bool>(out var b) ? b
            : v.TryGetValue<int>(out var iv) ? iv
            : v.TryGetValue<long>(out var lv) ? lv
            : v.TryGetValue<decimal>(out var d) ? d
            : v.TryGetValue<double>(out var dbl) ? dbl
            : v.ToJsonString(),
        _ => value
    };

    /// <summary>
    /// Any IEnumerable or IFormattable qualifies, so most primitives and collections pass.
    /// </summary>
    public static bool IsReadable(object? value) => value is null or string or bool or JsonElement or JsonNode
        or ITemplateModel or IDictionary or IReadOnlyDictionary<string, object?> or IDictionary<string, object?>
        or IEnumerable or IFormattable;

    public static object? Member(object? target, string name, out bool found) => Normalize(MemberRaw(target, name, out found));

    /// <summary>
    /// A key lookup tries the exact name first, then a case-insensitive scan that returns the first
    /// match in enumeration order. found stays true when a key exists with a null value, which
    /// tells a null member apart from a missing one.
    /// </summary>
    static object? MemberRaw(object? target, string name, out bool found)
    {
        found = true;
        switch (target)
        {
            case null:
                found = false;
                return null;
            case ITemplateModel m:
                found = m.TryGetMember(name, out var value);
                return value;
            case JsonElement e:
                switch (e.ValueKind)
                {
                    case JsonValueKind.Object:
                        if (e.TryGetProperty(name, out var p)) return p;
                        foreach (var prop in e.EnumerateObject()) if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase)) return prop.Value;
                        found = false; return null;
                    // A JSON array answers only count and length, and other kinds break out to the
                    // not-found result.
                    case JsonValueKind.Array when name is "count" or "length":
                        return e.GetArrayLength();
                }
                break;
            case JsonObject o:
                if (o.TryGetPropertyValue(name, out var jn)) return jn;
                foreach (var prop in o) if (string.Equals(prop.Key, name, StringComparison.OrdinalIgnoreCase)) return prop.Value;
                found = false; return null;
            case IReadOnlyDictionary<string, object?> rd:
                if (rd.TryGetValue(name, out var rv)) return rv;
                foreach (var prop in rd) if (string.Equals(prop.Key, name, StringComparison.OrdinalIgnoreCase)) return prop.Value;
                found = false; return null;
            case IDictionary<string, object?> d:
                if (d.TryGetValue(name, out var dv)) return dv;
                foreach (var prop in d) if (string.Equals(prop.Key, name, StringComparison.OrdinalIgnoreCase)) return prop.Value;
                found = false; return null;
            case IDictionary id:
                if (id.Contains(name)) return id[name];
                // Only string keys take part in the case-insensitive scan.
                foreach (DictionaryEntry prop in id) if (prop.Key is string ks && string.Equals(ks, name, StringComparison.OrdinalIgnoreCase)) return prop.Value;
                found = false; return null;
            case string s when name is "length" or "count":
                return s.Length;
            case JsonArray ja when name is "count" or "length":
                return ja.Count;
            // Dictionaries are matched by the cases above, so a dictionary without a "count" key
            // reports not found rather than its Count.
            case ICollection c when name is "count" or "length":
                return c.Count;
        }
        found = false;
        return null;
    }

    public static object? Index(object? target, object? index)
    {
        // A string index goes through Member, so item["name"] behaves like item.name, including
        // the case-insensitive fallback.
        if (index is string name) return Member(target, name, out _);
        // Only whole numbers index: 2.0 selects element 2, while 2.5, a non-number or an index out
        // of range gives null.
        if (!TryNumber(index, out var n) || n != Math.Floor(n)) return null;
        var i = (int)n;
        switch (target)
        {
            case JsonElement e when e.ValueKind == JsonValueKind.Array:
                return i >= 0 && i < e.GetArrayLength() ? Normalize(e[i]) : null;
            case JsonArray ja:
                return i >= 0 && i < ja.Count ? Normalize(ja[i]) : null;
            case IList l:
                return i >= 0 && i < l.Count ? Normalize(l[i]) : null;
            case string s:
                // Indexing a string yields a one-character string, not a char.
                return i >= 0 && i < s.Length ? s[i].ToString() : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Null iterates as empty. A null result means the value is not iterable: strings,
    /// dictionaries, models and JSON that is not an array all give null. The sequences are lazy and
    /// normalize each element as it is read.
    /// </summary>
    public static IEnumerable<object?>? Items(object? value) => value switch
    {
        null => Array.Empty<object?>(),
        string => null,
        JsonElement e when e.ValueKind == JsonValueKind.Array => e.EnumerateArray().Select(e => Normalize((object)e)),
        JsonArray ja => ja.Select(n => Normalize(n)),
        JsonNode => null,
        IDictionary or IReadOnlyDictionary<string, object?> or IDictionary<string, object?> or ITemplateModel => null,
        IEnumerable e => e.Cast<object?>().Select(Normalize),
        _ => null
    };

    /// <summary>
    /// Null, false, an empty string and an empty array or collection are false. Numbers are false
    /// only at zero, so 0m is false and 0.5 is true. Any other value counts as true.
    /// </summary>
    public static bool Truthy(object? value) => value switch
    {
        null => false,
        bool b => b,
        string s => s.Length > 0,
        JsonElement e => e.ValueKind == JsonValueKind.Array ? e.GetArrayLength() > 0 :
            e.ValueKind == JsonValueKind.Object ? true :
            !TryNumber(e, out var d) || d != 0d,
        JsonArray ja => ja.Count > 0,
        ICollection c => c.Count > 0,
        _ => !TryNumber(value, out var d) || d != 0d
    };

    /// <summary>
    /// Booleans render in lowercase and JSON renders as its raw JSON text. Formattable values use
    /// the given culture, so 1234.5m prints as "1234,5" under de-DE.
    /// </summary>
    public static string Text(object? value, CultureInfo culture) => value switch
    {
        null => "",
        string s => s,
        bool b => b ? "true" : "false",
        JsonElement e => e.GetRawText(),
        JsonNode n => n.ToJsonString(),
        IFormattable f => f.ToString(null, culture),
        _ => value.ToString() ?? ""
    };

    /// <summary>
    /// Every type is widened to double, and large long, ulong or decimal values can lose precision
    /// here; Same and Compare therefore try TryDecimal first.
    /// </summary>
    public static bool TryNumber(object? value, out double number)
    {
        switch (value)
        {
            case int i: number = i; return true;
            case long l: number = l; return true;
            case double d: number = d; return true;
            case float f: number = f; return true;
            case decimal m: number = (double)m; return true;
            case short sh: number = sh; return true;
            case byte b: number = b; return true;
            case uint ui: number = ui; return true;
            case ulong ul: number = ul; return true;
            case ushort us: number = us; return true;
            case sbyte sb: number = sb; return true;
            default: number = 0d; return false;
        }
    }

    /// <summary>
    /// float and double are left out, so they are compared on the double path.
    /// </summary>
    public static bool TryDecimal(object? value, out decimal number)
    {
        switch (value)
        {
            case decimal m: number = m; return true;
            case int i: number = i; return true;
            case long l: number = l; return true;
            case short sh: number = sh; return true;
            case byte b: number = b; return true;
            case uint ui: number = ui; return true;
            case ulong ul: number = ul; return true;
            case ushort us: number = us; return true;
            case sbyte sb: number = sb; return true;
            default: number = default; return false;
        }
    }

    /// <summary>
    /// Null equals only null. int 1 and 1m are equal as decimals, and 1 and 1.0 are equal as
    /// doubles. Strings compare ordinally and case-sensitively.
    /// </summary>
    public static bool Same(object? left, object? right)
    {
        if (left is null || right is null) return left is null && right is null;
        if (TryNumber(left, out var x) && TryNumber(right, out var y))
            return TryDecimal(left, out var a) && TryDecimal(right, out var b) ? a == b : x.Equals(y);
        if (left is string ls && right is string rs) return string.Equals(ls, rs, StringComparison.Ordinal);
        return left.Equals(right);
    }

    /// <summary>
    /// Returns null when the two values cannot be ordered, such as a string against a number.
    /// Strings order ordinally, so "10" sorts before "9".
    /// </summary>
    public static int? Compare(object? left, object? right)
    {
        if (TryDecimal(left, out var a) && TryDecimal(right, out var b)) return a.CompareTo(b);
        if (TryNumber(left, out var x) && TryNumber(right, out var y)) return x.CompareTo(y);
        if (left is string ls && right is string rs) return string.CompareOrdinal(ls, rs);
        if (left is not null && right is not null && left.GetType() == right.GetType()
            && left is IComparable c) return c.CompareTo(right);
        return null;
    }
}
