using System.Globalization;
using System.Text.Json;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// An in-process <see cref="ITemplateLocalizer"/>: the strings a template's <c>t:text</c>,
/// <c>t:attr</c> and <c>t:t()</c> look up, added by namespace, by language and by key. A host
/// that keeps its own i18n uses that instead and does not use this at all.
/// </summary>
public sealed class TemplateLocalizer : ITemplateLocalizer
{
    /// <summary>
    /// Culture names match case-insensitively, so "en-GB" and "en-gb" share a table. Keys within a
    /// table are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _cultures = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds one string: <paramref name="key"/> (which includes the <c>namespace:</c>) in <paramref name="culture"/>'s table.</summary>
    public TemplateLocalizer Add(string culture, string key, string text)
    {
        ArgumentNullException.ThrowIfNull(culture);
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(text);
        // Adding a key again replaces the earlier text.
        Table(culture)[key] = text;
        return this;
    }

    /// <summary>
    /// Adds the strings of one namespace's locales file in <paramref name="culture"/>'s table,
    /// nested objects by their dotted names, so that
    /// <c>AddJson("fr", "receipt", @"{""title"":""…"",""rows"":{""total"":""…""}}")</c> makes the
    /// <c>t:text="receipt:title"</c> and <c>t:attr:title="receipt:rows.total"</c> a template names
    /// resolve in French.
    /// </summary>
    public TemplateLocalizer AddJson(string culture, string ns, string json)
    {
        ArgumentNullException.ThrowIfNull(culture);
        ArgumentException.ThrowIfNullOrEmpty(ns);
        ArgumentNullException.ThrowIfNull(json);
        // Invalid JSON throws JsonException here, before any table is touched. JsonDocument's
        // default depth limit of 64 also bounds Flatten's recursion.
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException($"A locales file is a JSON object; the file for '{ns}' ({culture}) has a {document.RootElement.ValueKind} at its root.");
        }
        // The table is created only after the root is checked, so a rejected file leaves no empty
        // table behind.
        var table = Table(culture);
        Flatten(document.RootElement, ns + ":", table);
        return this;
    }

    /// <inheritdoc/>
    public bool TryTranslate(string key, CultureInfo culture, out string text)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(culture);
        // The culture first, then its parents; before the invariant table, the shorter
        // '-'-separated names of the last culture tried are tried from the end.
        var last = string.Empty;
        var current = culture;
        while (true)
        {
            // On reaching the invariant culture, the shorter names are tried first: after
            // "sr-Latn-RS" was last tried, "sr-Latn" and then "sr".
            if (current.Name.Length == 0 && TryShorterNames(key, last, out text)) return true;
            if (TryTable(current.Name, key, out text)) return true;
            // The invariant culture is its own parent, and either check ends the walk there.
            if (current.Name.Length == 0 || current == current.Parent) break;
            last = current.Name;
            current = current.Parent;
        }
        text = string.Empty;
        return false;
    }

    private bool TryShorterNames(string key, string name, out string text)
    {
        // Requiring separator > 0 stops before a leading '-', which would leave an empty name. For
        // "a-b-c" this tries "a-b", then "a".
        for (var separator = name.LastIndexOf('-'); separator > 0; separator = name.LastIndexOf('-', separator - 1))
        {
            if (TryTable(name[..separator], key, out text)) return true;
        }
        text = string.Empty;
        return false;
    }

    private bool TryTable(string culture, string key, out string text)
    {
        if (_cultures.TryGetValue(culture, out var table) && table.TryGetValue(key, out text!)) return true;
        text = string.Empty;
        return false;
    }

    private Dictionary<string, string> Table(string culture)
    {
        if (!_cultures.TryGetValue(culture, out var table))
        {
            table = new Dictionary<string, string>(StringComparer.Ordinal);
            _cultures[culture] = table;
        }
        return table;
    }

    private static void Flatten(JsonElement element, string prefix, Dictionary<string, string> table)
    {
        foreach (var property in element.EnumerateObject())
        {
            // At the top level the prefix ends with the namespace's colon, as in "receipt:" +
            // "title". Deeper levels join with a dot, as in "receipt:rows" + ".total".
            var key = prefix.EndsWith(':') ? prefix + property.Name : prefix + "." + property.Name;
            switch (property.Value.ValueKind)
            {
                case JsonValueKind.Object:
                    Flatten(property.Value, key, table);
                    break;
                case JsonValueKind.String:
                    table[key] = property.Value.GetString()!;
                    break;
                default:
                    // Numbers, Booleans, nulls and arrays are not text and are skipped.
                    break;
            }
        }
    }
}
