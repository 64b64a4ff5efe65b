/*
 * Translates English validator messages into German or French report text by column index (0
 * English, 1 German, 2 French), using the table built by Load. The constructor splits each English
 * text into literal segments around numbered holes such as {0}. Texts with no hole go into an
 * ordinal dictionary, and the rest become Template objects sorted so that longer literal text is
 * tried first. Translate picks the first template whose Match captures the hole values, and Fill
 * writes them into the target text, passing each non-raw value back through Value and Translate
 * until MaxDepth is exceeded.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Validator messages are kept in English as source-language keys. The German
/// and French report locales are looked up in a message table loaded from an
/// embedded resource. Messages without placeholders are matched exactly; the
/// others are matched as templates whose captured values are translated in turn.
/// </summary>
internal sealed class EInvoiceMessageTexts
{
    private const string ResourceName = "Garrarix.Pdf.EInvoice.Reports.einvoice-report-messages.json";
    /// <summary>
    /// Fill adds one to depth for each nested value, and Value stops translating once depth passes
    /// this, which bounds the recursion through Translate.
    /// </summary>
    private const int MaxDepth = 3;
    /// <summary>
    /// Templates with fewer literal characters than this are skipped, since a text like "{0}" has
    /// empty segments and would match any message.
    /// </summary>
    private const int MinimumTemplateLength = 3;
    internal const int MaxValueLength = 1024;
    private readonly Dictionary<string, string[]> _exact;
    private readonly Template[] _templates;
    private readonly string[] _or;

    private EInvoiceMessageTexts(
        List<string[]> entries,
        List<int[]> parts,
        string[] or)
    {
        Entries = entries;
        Parts = parts;
        _or = or;
        _exact = new Dictionary<string, string[]>(StringComparer.Ordinal);
        var templates = new List<Template>();
        for (var index = 0; index < entries.Count; index++)
        {
            var texts = entries[index];
            // Segments returns one more element than there are holes, so a length of one means the
            // English text has no hole.
            var source = Segments(texts[0]);
            if (source.Length == 1)
            {
                _exact[texts[0]] = texts;
                continue;
            }
            if (source.Sum(segment => segment.Length) >= MinimumTemplateLength)
                templates.Add(new Template(source, texts, parts[index]));
        }

        // Translate returns on the first match, so sorting by descending literal length makes the
        // most specific template win. OrderByDescending is stable, so ties keep table order.
        _templates = templates.OrderByDescending(template => template.Literal).ToArray();
    }

    public IReadOnlyList<string[]> Entries { get; }
    public IReadOnlyList<int[]> Parts { get; }

    public static EInvoiceMessageTexts Load()
    {
        using var stream = typeof(EInvoiceMessageTexts).Assembly.GetManifestResourceStream(ResourceName);
        // With no resource the tables are empty, so Translate returns null for every message.
        if (stream is null) return new(new(), new(), [" or ", " or ", " or "]);
        using var dto = JsonDocument.Parse(stream);
        var root = dto.RootElement;
        var entries = new List<string[]>();
        var parts = new List<int[]>();
        foreach (var entry in root.GetProperty("messages").EnumerateArray())
        {
            entries.Add([
                entry.GetProperty("en").GetString()!,
                entry.GetProperty("de").GetString()!,
                entry.GetProperty("fr").GetString()!]);
            // The parts array lists the hole indices whose captured values get translated. When it
            // is absent, every value is copied raw.
            parts.Add(entry.TryGetProperty("parts", out var stored)
                ? stored.EnumerateArray().Select(part => part.GetInt32()).ToArray()
                : []);
        }

        var or = root.GetProperty("or");
        return new(entries, parts,
            [or.GetProperty("en").GetString()!, or.GetProperty("de").GetString()!, or.GetProperty("fr").GetString()!]);
    }

    public string? Translate(string message, int index, int depth = 0)
    {
        // Returns null when nothing matches, so the caller can keep the original text.
        if (_exact.TryGetValue(message, out var texts)) return texts[index];

        foreach (var template in _templates)
        {
            var values = template.Match(message);
            if (values is not null) return Fill(template.Texts[index], values, template.Raw, index, depth);
        }

        return null;
    }

    /// <summary>
    /// For example, "Value {0} is not {1}." gives ["Value ", " is not ", "."]. A hole at the start
    /// or end yields an empty segment, and braces without digits, such as "{x}" or "{}", stay
    /// literal.
    /// </summary>
    internal static string[] Segments(string template)
    {
        var result = new List<string>();
        var start = 0;
        for (var index = 0; index < template.Length; index++)
        {
            if (template[index] != '{' || Hole(template, index) is not { } close) continue;
            result.Add(template[start..index]);
            start = close + 1;
            index = close;
        }

        result.Add(template[start..]);
        return result.ToArray();
    }

    private static int? Hole(string text, int open)
    {
        var close = open + 1;
        while (close < text.Length && char.IsAsciiDigit(text[close])) close++;
        return close > open + 1 && close < text.Length && text[close] == '}' ? close : null;
    }

    private string Fill(string target, string[] values, bool[] raw, int index, int depth)
    {
        var output = new System.Text.StringBuilder(target.Length + 32);
        var start = 0;
        for (var read = 0; read < target.Length; read++)
        {
            if (target[read] != '{' || Hole(target, read) is not { } close) continue;
            output.Append(target, start, read - start);
            // Hole numbers follow the capture order in the English text, so a translation may use
            // them in another order. A number with no captured value adds nothing to the output.
            var hole = int.Parse(target.AsSpan(read + 1, close - read - 1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture);
            if (hole < values.Length) output.Append(raw[hole] ? values[hole] : Value(values[hole], index, depth + 1));
            start = close + 1;
            read = close;
        }

        output.Append(target, start, target.Length - start);
        return output.ToString();
    }

    private string Value(string value, int index, int depth)
    {
        // Empty values, values longer than MaxValueLength and anything past MaxDepth are returned
        // unchanged.
        if (value.Length == 0 || value.Length > MaxValueLength || depth > MaxDepth) return value;
        if (Translate(value, index, depth) is { } translated) return translated;

        // A list is translated part by part only when every part has a translation. "; " is tried
        // before ", ", and if neither works the value goes to Codes.
        ReadOnlySpan<string> separators = ["; ", ", "];
        foreach (var separator in separators)
        {
            if (!value.Contains(separator, StringComparison.Ordinal)) continue;
            var parts = value.Split(separator);
            var translatedParts = new List<string>(parts.Length);
            foreach (var part in parts)
            {
                if (Translate(part, index, depth) is not { } translatedPart) break;
                translatedParts.Add(translatedPart);
            }

            if (translatedParts.Count == parts.Length) return string.Join(separator, translatedParts);
        }

        return Codes(value, index) ?? value;
    }

    /// <summary>
    /// Handles a plain code list such as "AB, CD or EF" by swapping the last English " or " for the
    /// locale's word. This happens only when the tail and each head item are non-empty and contain
    /// no space; otherwise it returns null.
    /// </summary>
    private string? Codes(string value, int index)
    {
        var or = _or[0];
        var split = value.LastIndexOf(or, StringComparison.Ordinal);
        if (split <= 0) return null;
        var head = value[..split];
        var tail = value[(split + or.Length)..];
        if (tail.Length == 0 || tail.Contains(' ', StringComparison.Ordinal)
            || head.Split(", ").Any(code => code.Length == 0 || code.Contains(' ', StringComparison.Ordinal)))
            return null;
        return head + _or[index] + tail;
    }

    private sealed class Template
    {
        private readonly string[] _segments;

        public Template(string[] segments, string[] texts, int[] parts)
        {
            _segments = segments;
            Texts = texts;
            Literal = segments.Sum(segment => segment.Length);
            // Each hole gets one flag. Its value stays raw when the hole is wrapped in single
            // quotes in the English text, or when its index is not in parts.
            Raw = new bool[segments.Length - 1];
            for (var index = 0; index < Raw.Length; index++)
            {
                var quoted = segments[index].EndsWith('\'') && segments[index + 1].StartsWith('\'');
                Raw[index] = quoted || !parts.AsSpan().Contains(index);
            }
        }

        public string[] Texts { get; }
        public int Literal { get; }
        public bool[] Raw { get; }

        /// <summary>
        /// For example, segments ["Field ", " must be ", " or ", ""] applied to "Field X must be A
        /// or B or C" give "X", "A or B" and "C". Earlier middle segments match their first
        /// occurrence, and the final middle segment matches its last occurrence.
        /// </summary>
        public string[]? Match(string text)
        {
            var segments = _segments;
            if (text.Length < Literal
                || !text.StartsWith(segments[0], StringComparison.Ordinal)
                || !text.EndsWith(segments[^1], StringComparison.Ordinal))
                return null;

            var values = new string[segments.Length - 1];
            var position = segments[0].Length;
            var end = text.Length - segments[^1].Length;
            if (end < position) return null;

            // With a single hole, last is zero, so the loop is skipped and the whole span between
            // prefix and suffix becomes the value.
            var last = segments.Length - 2;
            for (var index = 1; index <= last; index++)
            {
                var segment = segments[index];
                int found;
                if (index == last)
                    found = end - position < segment.Length
                        ? -1
                        : text.AsSpan(position, end - position).LastIndexOf(segment.AsSpan(), StringComparison.Ordinal);
                else
                    found = text.AsSpan(position, end - position).IndexOf(segment.AsSpan(), StringComparison.Ordinal);

                if (found < 0) return null;
                found += position;
                values[index - 1] = text[position..found];
                position = found + segment.Length;
            }

            values[^1] = text[position..end];
            return values;
        }
    }
}
