namespace Garrarix.Pdf.Barcodes;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>
/// <para>
/// The GS1 Digital Link URI syntax, in and out of an <see cref="Gs1ElementString" />.
/// </para>
/// <para>
/// <b>Import (parsing).</b> A Digital Link is an absolute <c>http</c> or <c>https</c> URI:
/// a host, a path of <c>&lt;ai&gt;&lt;value&gt;</c> pieces in the AI's key-qualifier
/// order, and a query of <c>A=B</c> data attributes. Path and query names may be
/// Application Identifiers or their short names (<c>gtin</c> for <c>01</c>,
/// <c>gln</c> for <c>414</c>, and so on).
/// </para>
/// <para>
/// <b>Export.</b> <see cref="ToUri" /> puts the primary key and its key qualifiers of one
/// qualifier sequence in the path, and every other element in the query as a data
/// attribute, each under its numeric Application Identifier.
/// </para>
/// <para>
/// Reference: <see href="https://ref.gs1.org/standards/digital-link/" />.
/// </para>
/// </summary>
public static class Gs1DigitalLink
{
    /// <summary>The GS1 Digital Link resolver domain, used when no other is given.</summary>
    public const string DefaultDomain = "https://id.gs1.org";


    // The url table, GS1 Web URI syntax table 7-4.
    private static readonly Dictionary<string, string> ShortNames = new(StringComparer.Ordinal)
    {
        ["gtin"] = "01", ["itip"] = "8006", ["sscc"] = "00", ["gln"] = "414",
        ["party"] = "417", ["gsrnp"] = "8017", ["gsrn"] = "8018", ["gdti"] = "253",
        ["gcn"] = "255", ["ginc"] = "401", ["gsin"] = "402", ["grai"] = "8003",
        ["giai"] = "8004", ["cpid"] = "8010", ["gmn"] = "8013", ["cpv"] = "22",
        ["lot"] = "10", ["ser"] = "21", ["glnx"] = "254", ["cpsn"] = "8011",
        ["srin"] = "8019", ["tpx"] = "235", ["exp"] = "17", ["bbd"] = "15",
    };

    // hostname = 1*( unreserved / pct-encoded / sub-delims ); in practice a DNS name or an IP address.
    private static readonly SearchValues<char> HostCharacters =
        SearchValues.Create("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-.:[]");


    // ------------------------------------------------------------------ import


    /// <summary>Parses a GS1 Digital Link URI into its element string.</summary>
    /// <param name="uri">
    /// <para>
    /// A URI such as <c>https://id.gs1.org/gtin/09506000134352/lot/ABC123</c>: a host,
    /// then the path of <c>&lt;ai&gt;&lt;value&gt;</c> pieces, the primary key first, each
    /// key qualifier after its key, and the query of data attributes.
    /// </para>
    /// <para>Example '<c>https://id.gs1.org/gtin/09506000134352/lot/ABC123?17=241231</c>'.</para>
    /// </param>
    /// <returns>The element string, with its <see cref="Gs1ElementString.HumanReadable" /> form.</returns>
    public static Gs1ElementString Parse(string uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        return Gs1ElementString.Of(ParseElements(uri));
    }

    /// <summary>
    /// Checks each value, but not the qualifier associations that Parse checks.
    /// </summary>
    internal static Gs1ElementString ParseUnchecked(string uri) =>
        Gs1ElementString.OfUnassociated(ParseElements(uri));


    // The elements of a Digital Link URI, in the order they appear, all unchecked. Query
    // parameters that are neither numeric nor GS1 attributes are ignored.
    private static List<Gs1Element> ParseElements(string uri)
    {
        // The scheme is read from the raw text because Uri.TryCreate accepts any scheme. The test
        // below admits it only in all lower or all upper case, so 'Https' is refused.
        var scheme = uri.IndexOf("://", StringComparison.Ordinal);

        if (scheme < 0 || uri.Substring(0, scheme) is not ("http" or "https" or "HTTP" or "HTTPS")
            || !Uri.TryCreate(uri, UriKind.Absolute, out var url))
        {
            throw new Gs1Exception($"A GS1 Digital Link is an absolute http or https URI, not '{uri}'.");
        }

        // The authority is taken from the raw text, up to the first '/', '?' or '#', so the check
        // sees the host as written. A ':' port passes, but user information does not, since '@' is
        // not a host character.
        var host = uri.IndexOfAny(['/', '?', '#'], scheme + 3);
        var authority = uri.AsSpan(scheme + 3, (host < 0 ? uri.Length : host) - scheme - 3);

        if (authority.IsEmpty || authority.ContainsAnyExcept(HostCharacters))
        {
            throw new Gs1Exception($"The host of '{uri}' is not a domain name or an IP address.");
        }

        // The leading '/' is dropped so the first segment is not empty. The path is split on '/'
        // before any segment is unescaped.
        var path = url.AbsolutePath;
        var elements = PathElements(((path.StartsWith('/') ? path.Substring(1) : path).Split('/')))
            ?? throw new Gs1Exception(
                $"The path of '{uri}' has no GS1 primary key with its qualifiers in the defined order.");
        // PathElements returns only when the first element's AI is a defined primary key, so Find
        // gives no null here.
        var primaryKey = Gs1ApplicationIdentifier.Find(elements[0].Ai)!;

        // Empty pieces, as between '&&', are dropped. Each name is unescaped before it is looked
        // up.
        foreach (var attribute in url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = attribute.IndexOf('=', StringComparison.Ordinal);
            var name = QueryText(separator < 0 ? attribute : attribute.Substring(0, separator));

            // A parameter without '=' carries no value and is skipped, whatever its name.
            if (separator < 0)
            {
                continue;
            }

            var ai = Ai(name);

            if (ai is null)
            {
                // A registered Application Identifier is written short; anything else that is
                // not numeric is another application's parameter, and is ignored.
                if (name.Length > 0 && name.All(char.IsAsciiDigit))
                {
                    throw new Gs1Exception(name,
                        $"The query parameter '{name}' of '{uri}' is not a GS1 Application Identifier.");
                }

                continue;
            }

            var definition = Gs1ApplicationIdentifier.Find(ai);

            // An AI with no definition passes here; Gs1ElementString rejects it when checking
            // values.
            if (definition is not null && !definition.IsDigitalLinkAttribute)
            {
                throw new Gs1Exception(ai,
                    $"({ai}) {definition.Title} cannot be a data attribute (query parameter) of a GS1 Digital Link.");
            }

            // This is recomputed for each parameter, so it also holds the AIs of parameters
            // already taken from the query.
            var qualifiers = elements.Skip(1).Select(static e => e.Ai).ToArray();

            // A query parameter that stands for a key qualifier falls within that key's
            // sequence, so it belongs in the path instead.
            if (primaryKey.QualifierSequences.Any(
                s => s.Contains(ai) && qualifiers.All(q => s.Contains(q))))
            {
                throw new Gs1Exception(ai,
                    $"({ai}) is a key qualifier of ({primaryKey.Ai}) {primaryKey.Title}, so it belongs in the path of the Digital Link, not in its query.");
            }

            // Rejects an AI already in the path or taken from an earlier parameter, such as the
            // same AI twice in the query.
            if (elements.Any(e => e.Ai == ai))
            {
                throw new Gs1Exception(ai, $"({ai}) appears more than once in '{uri}'.");
            }

            // The value goes through QueryText, so '+' reads as a space and '%2B' as a plus, and
            // through Value, so a short GTIN is padded.
            elements.Add(new Gs1Element(ai, Value(ai, QueryText(attribute.Substring(separator + 1)))));
        }

        // Path elements come first, then the query's, each in the order written.
        return elements;
    }

    // The escaped form of a query parameter's name or value; '+' stands for a space.
    private static string QueryText(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));


    /// <summary>Parses a GS1 Digital Link URI, without throwing.</summary>
    public static bool TryParse(string uri, out Gs1ElementString? result)
    {
        result = null;

        if (uri is null)
        {
            return false;
        }

        // Only Gs1Exception becomes false; any other exception propagates.
        try
        {
            result = Parse(uri);

            return true;
        }
        catch (Gs1Exception)
        {
            return false;
        }
    }


    // The path of a GS1 Digital Link, starting at its primary key: an AI value followed by
    // zero or more qualifier AIs each followed by its value.
    private static List<Gs1Element>? PathElements(string[] segments)
    {
        // Each start is tried in turn, so leading segments that are not a key, such as a
        // resolver's own path prefix, are skipped. The first start that fits wins.
        for (var start = 0; start + 1 < segments.Length; start++)
        {
            // From start, the segments are the key, its value, then pairs of qualifier and value,
            // so the count is even. '/gtin/09506000134352/lot/ABC123' gives 4 segments and one
            // qualifier. A trailing '/' adds an empty segment and makes the count odd.
            if (segments.Length - start is var count && count % 2 == 0
                && Ai(Uri.UnescapeDataString(segments[start])) is { } ai
                && Gs1ApplicationIdentifier.Find(ai) is { IsPrimaryKey: true } primaryKey
                && (count - 2) / 2 <= primaryKey.MaxQualifiers)
            {
                var qualifiers = new List<string>((count - 2) / 2);

                for (var i = start + 2; i < segments.Length; i += 2)
                {
                    // An unrecognised name is kept as empty text, so qualifier i stays aligned
                    // with its value at start + 3 + 2i.
                    qualifiers.Add(Ai(Uri.UnescapeDataString(segments[i])) ?? string.Empty);
                }

                // A key alone is always accepted; any qualifiers must follow one of its sequences.
                if (qualifiers.Count == 0 || primaryKey.QualifierSequences.Any(s => InOrder(qualifiers, s)))
                {
                    // Only the key's value goes through Value; qualifier values are only
                    // unescaped.
                    var elements = new List<Gs1Element> { new(ai, Value(ai, Uri.UnescapeDataString(segments[start + 1]))) };

                    for (var i = 0; i < qualifiers.Count; i++)
                    {
                        elements.Add(new Gs1Element(qualifiers[i], Uri.UnescapeDataString(segments[start + 3 + 2 * i])));
                    }

                    return elements;
                }
            }
        }

        return null;
    }

    // Whether the qualifiers appear in the sequence's order; any of the sequence's
    // qualifiers may be left out.
    private static bool InOrder(List<string> qualifiers, IReadOnlyList<string> sequence)
    {
        // This is a greedy scan, where each qualifier is sought from just after the previous
        // match. For sequence [a, b, c], [b, c] and [a, c] pass, but [c, b] does not.
        var position = 0;

        foreach (var qualifier in qualifiers)
        {
            while (position < sequence.Count && sequence[position] != qualifier)
            {
                position++;
            }

            // The increment also moves past a match, so one sequence entry cannot serve two
            // qualifiers, and [b, b] fails.
            if (position++ >= sequence.Count)
            {
                return false;
            }
        }

        return true;
    }


    /// <summary>
    /// Short names are matched ordinally, so 'GTIN' is not 'gtin'. A numeric name counts only with
    /// 2 to 4 digits and a definition.
    /// </summary>
    private static string? Ai(string name)
    {
        if (ShortNames.TryGetValue(name, out var ai))
        {
            return ai;
        }

        return name.Length is >= 2 and <= 4 && name.All(char.IsAsciiDigit)
            && Gs1ApplicationIdentifier.Find(name) is not null ? name : null;
    }

    // A GTIN of 8, 12 or 13 digits is carried as 14.
    private static string Value(string ai, string value) => ai is "01" && value.Length is 8 or >= 12 and <= 13
        && value.All(char.IsAsciiDigit) ? value.PadLeft(14, '0') : value;

    // A URI component escapes every byte that is not allowed, as upper case hexadecimal.
    private static string Escape(string value)
    {
        var builder = new StringBuilder(value.Length);

        // The value is escaped per UTF-8 byte, so 'é' becomes '%C3%A9' and a space becomes '%20',
        // never '+'.
        foreach (var octet in Encoding.UTF8.GetBytes(value))
        {
            // A byte of 0x80 or more casts to a non-ASCII character, which the test below never
            // keeps.
            var character = (char)octet;

            if (char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' or '~')
            {
                builder.Append(character);
            }
            else
            {
                builder.Append('%').Append(octet.ToString("X2", CultureInfo.InvariantCulture));
            }
        }

        return builder.ToString();
    }


    // ------------------------------------------------------------------ export

    /// <summary>
    /// Produces the GS1 Digital Link URI of an element string: the primary key and the key
    /// qualifiers of one of its qualifier sequences go in the path, while every other
    /// element becomes a data attribute in the query.
    /// </summary>
    /// <param name="data">
    /// <para>The element string to export.</para>
    /// <para>Example '<c>(01) 09506000134352 (10) ABC123 (17) 241231</c>'.</para>
    /// </param>
    /// <param name="domain">
    /// <para>The resolver's domain.</para>
    /// <para>Example '<c>https://id.gs1.org</c>'.</para>
    /// </param>
    /// <returns>
    /// <para>A URI such as <c>https://id.gs1.org/01/09506000134352/10/ABC123?17=241231</c>.</para>
    /// </returns>
    public static string ToUri(Gs1ElementString data, string domain = DefaultDomain)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(domain);

        // Uri reports the scheme in lower case, so an upper case domain passes. A query is refused
        // because the path is appended to the domain.
        if (!Uri.TryCreate(domain, UriKind.Absolute, out var root) ||
            root.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(root.Query))
        {
            throw new ArgumentException(
                $"A Digital Link domain is an absolute http or https address without a query, not '{domain}'.",
                nameof(domain));
        }

        // The first primary key in element order becomes the path's key. With none, FirstOrDefault
        // gives a default element whose Ai is null.
        var primary = data.FirstOrDefault(e => e.Identifier.IsPrimaryKey);

        if (primary.Ai is null)
        {
            throw new Gs1Exception(
                "A GS1 Digital Link needs a primary key in the element string, such as (01) GTIN, (00) SSCC or (414) GLN.");
        }

        // Holds every AI already written; the query loop writes only the AIs it can add here, so
        // an AI repeated in the data is written once.
        var present = new HashSet<string>(StringComparer.Ordinal) { primary.Ai };
        var uri = new StringBuilder(domain.TrimEnd('/'));
        uri.Append('/').Append(primary.Ai).Append('/').Append(Escape(primary.Value));

        // Prefer a sequence that holds every qualifier present that is not a data attribute,
        // then the one with the most qualifiers present.
        var presentQualifiers = primary.Identifier.QualifierSequences
            .SelectMany(static s => s)
            .Where(q => data[q] is not null)
            .ToArray();

        // Descending order puts true first. With no sequences, FirstOrDefault gives null and the
        // path holds only the key.
        foreach (var ai in primary.Identifier.QualifierSequences
                     .OrderByDescending(s => presentQualifiers.All(q => s.Contains(q) || Gs1ApplicationIdentifier.Find(q)!.IsDigitalLinkAttribute))
                     .ThenByDescending(s => s.Count(q => data[q] is not null))
                     .FirstOrDefault() ?? [])
        {
            // Absent qualifiers are left out, and the rest keep the sequence order, which InOrder
            // accepts when parsing.
            if (data[ai] is { } value)
            {
                uri.Append('/').Append(ai).Append('/').Append(Escape(value));
                present.Add(ai);
            }
        }

        var separator = '?';

        foreach (var element in data)
        {
            if (present.Add(element.Ai))
            {
                // An element the path did not take must be allowed as a data attribute.
                if (!element.Identifier.IsDigitalLinkAttribute)
                {
                    throw new Gs1Exception(element.Ai,
                        $"({element.Ai}) {element.Identifier.Title} is not a key qualifier of ({primary.Ai}) and cannot be a data attribute of a GS1 Digital Link.");
                }

                // Query names are always numeric AIs, never short names.
                uri.Append(separator).Append(element.Ai).Append('=').Append(Escape(element.Value));
                separator = '&';
            }
        }

        return uri.ToString();
    }
}
