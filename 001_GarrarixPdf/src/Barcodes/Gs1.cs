using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// One Application Identifier from the GS1 general specification: its title and the shape of its data.
/// </summary>
public sealed class Gs1ApplicationIdentifier
{
    private static readonly FrozenSet<string> PredefinedLength = FrozenSet.ToFrozenSet(
        new[] { "00", "01", "02", "03", "04", "11", "12", "13", "14", "15", "16", "17", "18", "19", "20",
                "31", "32", "33", "34", "35", "36", "41" },
        StringComparer.Ordinal);

    /// <summary>
    /// The table is built once, on first use. If loading fails, Lazy rethrows the same failure on
    /// every later access.
    /// </summary>
    private static readonly Lazy<FrozenDictionary<string, Gs1ApplicationIdentifier>> Table = new(Load);

    private Gs1ApplicationIdentifier(string ai, string title, IReadOnlyList<Gs1Component> components)
    {
        Ai = ai;
        Title = title;
        Components = components;
        // Only the first two digits decide this, so every AI must have at least two characters.
        IsPredefinedLength = PredefinedLength.Contains(ai[..2]);
    }

    public string Ai { get; }

    public string Title { get; }

    public IReadOnlyList<Gs1Component> Components { get; }

    /// <summary>Whether the length follows from the first two digits of the AI.</summary>
    public bool IsPredefinedLength { get; }

    /// <summary>Shortest data for the AI, optional components left out.</summary>
    public int MinLength => Components.Where(c => !c.Optional).Sum(c => c.MinLength);

    /// <summary>Longest data for the AI.</summary>
    public int MaxLength => Components.Sum(c => c.MaxLength);

    /// <summary>Decimal places of a decimal AI, null when the AI is not decimal.</summary>
    public int? DecimalPlaces { get; private init; }

    /// <summary>Whether the AI may hold a Digital Link attribute after a primary key.</summary>
    public bool IsDigitalLinkAttribute { get; private init; }

    /// <summary>Whether the AI names a primary key of a GS1 Digital Link URI.</summary>
    public bool IsPrimaryKey { get; private init; }

    /// <summary>Other element strings the AI needs in the same message; one of each group.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Requires { get; private init; } = Array.Empty<IReadOnlyList<string>>();

    /// <summary>Element strings the AI never appears together with.</summary>
    public IReadOnlyList<string> Excludes { get; private init; } = Array.Empty<string>();

    /// <summary>The AIs that identify this one further.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Qualifiers { get; private init; } = Array.Empty<IReadOnlyList<string>>();

    internal IReadOnlyList<IReadOnlyList<string>> QualifierSequences { get; private init; } = Array.Empty<IReadOnlyList<string>>();

    /// <summary>Longest qualifier sequence the AI takes, zero when it takes none.</summary>
    internal int MaxQualifiers => QualifierSequences.Count == 0 ? 0 : QualifierSequences.Max(sequence => sequence.Count);

    /// <summary>Every Application Identifier in the table, ordered by AI.</summary>
    public static IEnumerable<Gs1ApplicationIdentifier> All =>
        Table.Value.Values.OrderBy(a => a.Ai, StringComparer.Ordinal);

    /// <summary>Looks an AI up by its code, null when the table has none.</summary>
    public static Gs1ApplicationIdentifier? Find(string ai)
    {
        ArgumentNullException.ThrowIfNull(ai);
        return Table.Value.GetValueOrDefault(ai);
    }

    /// <summary>The AI in the table that the data starts with, in two to four digits; null when none does.</summary>
    internal static Gs1ApplicationIdentifier? Match(ReadOnlySpan<char> data)
    {
        // The span lookup tries prefixes of the data without allocating a string for each one.
        // This needs the ordinal string comparer the table is frozen with.
        var lookup = Table.Value.GetAlternateLookup<ReadOnlySpan<char>>();
        // Lengths are tried from two to four digits, and the shortest prefix found in the table
        // wins. Data shorter than two characters never matches.
        for (var length = 2; length <= 4 && length <= data.Length; length++)
        {
            if (lookup.TryGetValue(data[..length], out var found))
            {
                return found;
            }
        }

        return null;
    }

    public override string ToString() => '(' + Ai + ") " + Title;

    /// <summary>
    /// Whether an AI fits a pattern of the same length in which 'n' stands for any ASCII digit.
    /// </summary>
    internal static bool Matches(string pattern, string ai)
    {
        if (pattern.Length != ai.Length)
        {
            return false;
        }

        for (var i = 0; i < pattern.Length; i++)
        {
            // With the pattern "31nn", "3103" matches, while "31A3" does not.
            if (pattern[i] != ai[i] && (pattern[i] != 'n' || !char.IsAsciiDigit(ai[i])))
            {
                return false;
            }
        }

        return true;
    }

    private static FrozenDictionary<string, Gs1ApplicationIdentifier> Load()
    {
        using var resource = typeof(Gs1ApplicationIdentifier).Assembly
                                 .GetManifestResourceStream("Garrarix.Pdf.Barcodes.Gs1.ApplicationIdentifiers.txt")
                             ?? throw new InvalidOperationException(
                                 "The GS1 Application Identifier table is missing from the assembly.");
        using var reader = new StreamReader(resource);
        var built = new Dictionary<string, Gs1ApplicationIdentifier>(StringComparer.Ordinal);

        while (reader.ReadLine() is { } raw)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            // The fields are: the AI or AI range, the components, the attributes, and the title.
            var fields = line.Split(';');
            var components = fields[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(ParseComponent)
                .ToArray();

            var requires = new List<IReadOnlyList<string>>();
            var excludes = Array.Empty<string>();
            var sequences = new List<IReadOnlyList<string>>();
            var qualifiers = new List<IReadOnlyList<string>>();
            var decimalPoint = false;
            var primaryKey = false;
            var digitalLink = false;

            foreach (var attribute in fields[2].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (attribute == "dec")
                {
                    decimalPoint = true;
                }
                else if (attribute == "pk")
                {
                    primaryKey = true;
                }
                else if (attribute == "dl")
                {
                    digitalLink = true;
                }
                else if (attribute.StartsWith("req=", StringComparison.Ordinal))
                {
                    // Each "req=" adds one group, and any one AI of a group satisfies it. Several
                    // "req=" attributes accumulate.
                    requires.Add(attribute[4..].Split(','));
                }
                else if (attribute.StartsWith("ex=", StringComparison.Ordinal))
                {
                    // A later "ex=" on the same line replaces an earlier one.
                    excludes = attribute[3..].Split(',');
                }
                else if (attribute.StartsWith("q=", StringComparison.Ordinal))
                {
                    qualifiers.AddRange(attribute[2..].Split(',').Select(q => q.Split('|')));
                    // The same "q=" text is split two ways. For "q=22,10|21", Qualifiers gets
                    // [[22],[10,21]], where each comma-separated entry is a set of alternatives.
                    // QualifierSequences gets [[22,10],[21]], where each bar-separated alternative
                    // is an ordered run.
                    sequences.AddRange(attribute[2..].Split('|').Select(s => (IReadOnlyList<string>)s.Split(',')));
                }
            }

            var bounds = fields[0].Split('-');
            var first = int.Parse(bounds[0], CultureInfo.InvariantCulture);
            var last = bounds.Length > 1 ? int.Parse(bounds[1], CultureInfo.InvariantCulture) : first;

            for (var value = first; value <= last; value++)
            {
                // Padding to the width of the lower bound keeps leading zeros. The range
                // "3100-3105" yields six AIs, and "00" parses to 0 but is stored as "00".
                var ai = value.ToString(CultureInfo.InvariantCulture).PadLeft(bounds[0].Length, '0');
                // Every AI in a range shares the same component, requires, excludes and qualifier
                // lists. A later line for the same AI replaces the earlier one.
                built[ai] = new Gs1ApplicationIdentifier(ai, fields[3], components)
                {
                    DecimalPlaces = decimalPoint ? ai[^1] - '0' : null,
                    Requires = requires,
                    Excludes = excludes,
                    IsPrimaryKey = primaryKey,
                    IsDigitalLinkAttribute = digitalLink,
                    Qualifiers = qualifiers,
                    QualifierSequences = sequences
                };
            }
        }

        return built.ToFrozenDictionary(StringComparer.Ordinal);
    }

    private static Gs1Component ParseComponent(string text)
    {
        var optional = text[0] == '[';

        if (optional)
        {
            // Brackets mark an optional component, and they are stripped before parsing.
            text = text[1..^1];
        }

        var parts = text.Split(',');
        var set = parts[0][0] switch
        {
            'N' => Gs1CharacterSet.Numeric,
            'X' => Gs1CharacterSet.Cset82,
            'Y' => Gs1CharacterSet.Cset39,
            'Z' => Gs1CharacterSet.Cset64,
            _ => throw new InvalidOperationException("Unknown character set in the GS1 table: " + text)
        };

        // "N..20" is variable-length with a minimum of 1 and a maximum of 20. "N13" is fixed at 13
        // for both minimum and maximum.
        var variable = parts[0].AsSpan(1).StartsWith("..");
        var length = int.Parse(parts[0].AsSpan(variable ? 3 : 1), CultureInfo.InvariantCulture);
        // Any comma-separated tokens after the format are passed through as they stand.
        return new Gs1Component(set, variable ? 1 : length, length, optional, parts[1..]);
    }
}

/// <summary>GS1 check-digit arithmetic.</summary>
public static class Gs1CheckDigit
{
    /// <summary>Computes the check digit for the given digits.</summary>
    public static int Compute(ReadOnlySpan<char> digits)
    {
        // Only the characters '0' to '9' are allowed.
        if (digits.ContainsAnyExceptInRange('0', '9'))
        {
            throw new ArgumentException("A GS1 key holds digits only.", nameof(digits));
        }

        return Gs1Checks.CheckDigit(digits);
    }

    /// <summary>Whether the value is a valid key of the given length.</summary>
    public static bool IsValid(string value, int length) => length > 0 && Gs1Checks.IsKey(value, length);
}
