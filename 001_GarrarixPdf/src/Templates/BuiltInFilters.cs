using System.Globalization;
using System.Text.Json;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// The transforms a property value can be piped through before writing.
/// </summary>
internal static class BuiltInFilters
{
    /// <summary>
    /// Yields nothing for null. Text is split on '\n' and a trailing '\r' is dropped, so "a\r\nb"
    /// and "a\nb" both give "a" and "b".
    /// </summary>
    public static IEnumerable<string> Lines(object? value, CultureInfo culture)
    {
        if (value is not null)
        {
            if (value is string s1)
            {
                foreach (string line in s1.Split('\n')) yield return line.TrimEnd('\r');
            }
            else if (value is not JsonElement { ValueKind: JsonValueKind.Object } o1)
            {
                // A list yields the text of every item, empty ones included. A dictionary or JSON
                // object yields only non-empty value texts, and its keys are never written.
                if (TemplateValues.Items(value) is { } items) foreach (object item in items) yield return TemplateValues.Text(item, culture);
                else if (value is IReadOnlyDictionary<string, object?> map)
                    foreach (KeyValuePair<string, object?> pair in map)
                    {
                        // Each value is normalized before it is turned into text, and an empty
                        // result is skipped so a blank entry adds no empty line.
                        string text = TemplateValues.Text(TemplateValues.Normalize(pair.Value), culture);
                        if (text.Length != 0) yield return text;
                    }
                else yield return TemplateValues.Text(value, culture);
            }
            else foreach (JsonProperty pair in o1.EnumerateObject())
                {
                    // The same rule applies to JSON objects: property names are dropped and empty
                    // values are skipped.
                    string text = TemplateValues.Text(TemplateValues.Normalize(pair.Value), culture);
                    if (text.Length != 0) yield return text;
                }
        }
    }

    /// <summary>
    /// Names are matched ordinally, so "Upper" is not found. "default" replaces null or "" with its
    /// first argument, which is null if none is given. "count" gives 0 for null, the character
    /// count for text and the item count for a list, and throws for anything else.
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateFilter> All { get; } = new Dictionary<string, TemplateFilter>(StringComparer.Ordinal)
    {
        ["number"] = Number,
        ["currency"] = Currency,
        ["percent"] = Percent,
        ["date"] = Date,
        ["upper"] = static (value, _, culture) => value is null ? null : TemplateValues.Text(value, culture).ToUpper(culture),
        ["lower"] = static (value, _, culture) => value is null ? null : TemplateValues.Text(value, culture).ToLower(culture),
        ["trim"] = static (value, _, culture) => value is null ? null : TemplateValues.Text(value, culture).Trim(),
        ["default"] = static (value, args, _) => value is null or "" ? Arg(args, 0) : value,
        ["join"] = Join,
        ["count"] = static (value, _, _) => value switch { null => 0, string s => s.Length, _ => (TemplateValues.Items(value) ?? throw new ArgumentException("count needs a list or a text.")).Count() },
        ["lines"] = static (value, _, culture) => value is null ? null : string.Join('\n', Lines(value, culture)),
    };

    private static string? Number(object? value, IReadOnlyList<object?> args, CultureInfo culture)
    {
        if (value is null) return null;
        // With the default pattern, 1234.5 in en-US gives "1,234.5". Integral and decimal values
        // are formatted as decimal to keep them exact; all other values go through double.
        string format = Format(args, 0) ?? "#,##0.##";
        return value is decimal or int or long or short or byte
            ? ToDecimal(value).ToString(format, culture)
            : ToDouble(value).ToString(format, culture);
    }

    /// <summary>
    /// A currency code not listed here is written out as-is.
    /// </summary>
    private static readonly Dictionary<string, string> CurrencySymbols = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EUR"] = "€",
        ["USD"] = "$",
        ["GBP"] = "£",
        ["JPY"] = "¥",
        ["CNY"] = "¥",
        ["INR"] = "₹",
        ["BRL"] = "R$",
        ["CHF"] = "CHF",
        ["SEK"] = "kr",
        ["NOK"] = "kr",
        ["DKK"] = "kr.",
        ["PLN"] = "zł",
        ["CZK"] = "Kč",
    };

    private static string? Currency(object? value, IReadOnlyList<object?> args, CultureInfo culture)
    {
        // A non-number that cannot be converted makes ToDecimal throw a FormatException.
        if (value is null) return null;
        decimal amount = ToDecimal(value);
        object? code = Arg(args, 0);
        // With no code, the culture's own currency symbol and digits are used.
        if (code is null) return amount.ToString("C", culture);
        string requested = TemplateValues.Text(code, culture).Trim();
        // A culture's NumberFormat can be read-only, so a writable clone is changed instead.
        NumberFormatInfo format = (NumberFormatInfo)culture.NumberFormat.Clone();
        // Lookup ignores case, so "usd" becomes "$". An unlisted code such as "XYZ" becomes the
        // symbol itself.
        format.CurrencySymbol = CurrencySymbols.TryGetValue(requested, out var known) ? known : requested;
        // Yen is written without decimals, so 1234.56 with "JPY" in en-US gives "¥1,235".
        if (requested.Equals("JPY", StringComparison.OrdinalIgnoreCase)) format.CurrencyDecimalDigits = 0;
        return amount.ToString("C", format);
    }

    /// <summary>
    /// "P0" multiplies by 100 and keeps no decimals, so 0.256 in en-US gives "26%".
    /// </summary>
    private static string? Percent(object? value, IReadOnlyList<object?> args, CultureInfo culture)
        => value is null ? null : ToDouble(value).ToString(Format(args, 0) ?? "P0", culture);

    private static string? Date(object? value, IReadOnlyList<object?> args, CultureInfo culture)
    {
        string format = Format(args, 0) ?? "d";
        return value switch
        {
            null => null,
            DateTime v1 => v1.ToString(format, culture),
            DateTimeOffset z => z.ToString(format, culture),
            DateOnly v2 => v2.ToString(format, culture),
            TimeOnly v3 => v3.ToString(Arg(args, 0) is null ? "t" : format, culture),
            string text when DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) => date.ToString(format, culture),
            string text when DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date) => date.ToString(format, culture),
            _ => throw new FormatException($"date needs a date, or a text in ISO 8601 form such as 2026-10-31, but got {UnaryExpr.Describe(value)}."),
        };
    }

    private static string? Join(object? value, IReadOnlyList<object?> args, CultureInfo culture)
    {
        if (value is null) return null;
        // Null returns null before this check, so only non-null values that are not lists throw
        // here.
        var items = TemplateValues.Items(value) ?? throw new ArgumentException("join needs a list.");
        object? separator = Arg(args, 0);
        // The default separator is ", ", so [1, 2, 3] gives "1, 2, 3".
        return string.Join(separator is null ? ", " : TemplateValues.Text(separator, culture), items.Select(item => TemplateValues.Text(item, culture)));
    }

    /// <summary>
    /// A missing argument reads as null, so each filter falls back to its default.
    /// </summary>
    private static object? Arg(IReadOnlyList<object?> args, int index) => index < args.Count ? args[index] : null;

    private static string? Format(IReadOnlyList<object?> args, int index)
    {
        object? value = Arg(args, index);
        if (value is null) return null;
        // The invariant culture keeps a numeric format argument from being shaped by the document
        // culture.
        string text = TemplateValues.Text(value, CultureInfo.InvariantCulture);
        FormatLimits.Check(text);
        return text;
    }

    /// <summary>
    /// Values are tried in this order: an exact decimal, then any number cast from double, then
    /// text. Text allows thousands separators ("1,234.5") but no exponent. Casting a double beyond
    /// decimal's range throws an OverflowException.
    /// </summary>
    private static decimal ToDecimal(object value) => TemplateValues.TryDecimal(value, out var decimalValue) ? decimalValue
        : TemplateValues.TryNumber(value, out double number) ? (decimal)number
        : value is string text && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimalValue) ? decimalValue
        : throw new FormatException($"a number is needed, but got {UnaryExpr.Describe(value)}.");

    /// <summary>
    /// NumberStyles.Float accepts an exponent such as "1e3" but not thousands separators.
    /// </summary>
    private static double ToDouble(object value) => TemplateValues.TryNumber(value, out var number) ? number
        : value is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number
        : throw new FormatException($"a number is needed, but got {UnaryExpr.Describe(value)}.");
}
