namespace Garrarix.Pdf.Layout.Letters;

/// <summary>
/// A postal address, structured the way the addressees and the carrier handle it, formatted for
/// the destination country.
/// </summary>
/// <remarks>
/// The format follows the country's own convention: the line order, whether postcode precedes
/// the place, and the capitals that run through a UK address. Country codes are ISO 3166-1
/// alpha-2. The address in <see cref="Lines"/> contains the country as its last line when the
/// destination is not the sending country.
/// </remarks>
public sealed record PostalAddress
{
    public PostalAddress(string name, string? street, string? postalCode, string? city, string? country = null)
    {
        // Only the name is required. Every other part may be null or blank and is then left out of
        // the lines.
        ArgumentNullException.ThrowIfNull(name);
        Name = name;
        Street = street;
        PostalCode = postalCode;
        City = city;
        Country = country;
    }

    public string Name { get; init; }

    /// <summary>The care-of or department line, when reached through one.</summary>
    public string? Attention { get; init; }

    public string? Street { get; init; }

    /// <summary>
    /// Additional street data: building, unit, and post-office box.
    /// </summary>
    public string? Street2 { get; init; }

    public string? PostalCode { get; init; }

    public string? City { get; init; }

    /// <summary>
    /// The region, state, province, or prefecture. Part of the US, Canadian, Australian,
    /// Japanese, and Italian lines; it stays out of the other formats.
    /// </summary>
    public string? Region { get; init; }

    /// <summary>The destination country, ISO 3166-1 alpha-2.</summary>
    public string? Country { get; init; }

    /// <summary>The name printed on the country line. Derived from <see cref="Country"/>
    /// when left out.</summary>
    public string? CountryName { get; init; }

    /// <summary>
    /// The language the country is named in. ISO 639-1.
    /// </summary>
    public string? Language { get; init; }

    /// <summary>
    /// The address as its lines, in the destination country's own order, the country line
    /// last and only when the destination is not the country the letter is sent from.
    /// </summary>
    /// <param name="senderCountry">
    /// ISO 3166-1 alpha-2. Left out, the country line is printed whenever the address has a
    /// country.
    /// </param>
    /// <param name="language">
    /// The language of the printed country name. Left out, derived from
    /// <paramref name="senderCountry"/>: German for the German-speaking countries, French for
    /// Luxembourg, France and Belgium, and English for the rest.
    /// </param>
    public IReadOnlyList<string> Lines(string? senderCountry = null, string? language = null)
    {
        // At most seven lines: name, attention, two street lines, locality and postcode as
        // separate lines in the UK and Irish order, and the country.
        var lines = new List<string>(7);

        Add(lines, Name);
        Add(lines, Attention);
        Add(lines, Street);
        Add(lines, Street2);

        // Trimmed and upper-cased, so " gb" takes the UK branch. A null or blank country uses the
        // default order and gets no country line.
        var destination = Country?.Trim().ToUpperInvariant();
        switch (destination)
        {
            // "UK" is not an ISO code but is taken as the United Kingdom alongside "GB", and the
            // name table lists it as well.
            case "GB" or "UK" or "IE":
                // United Kingdom and Ireland order: locality, then postcode, each on its own
                // line, in capitals.
                Add(lines, City?.ToUpperInvariant());
                Add(lines, PostalCode?.ToUpperInvariant());
                break;
            case "US" or "CA" or "AU":
                // City, state or province and postcode on one line, separated by spaces.
                Add(lines, Join(" ", City, Region, PostalCode));
                break;
            case "JP":
                // City and prefecture, then postcode.
                Add(lines, Join(" ", Join(", ", City, Region), PostalCode));
                break;
            case "IT":
                // Postcode, place, then province.
                Add(lines, Join(" ", PostalCode, City, Region));
                break;
            default:
                // Germanic and most European conventions: postcode before the place, one space
                // between.
                Add(lines, Join(" ", PostalCode, City));
                break;
        }

        // Normalized like the destination, so "de " and "DE" compare equal. A null sender never
        // matches, so the country line is then always printed.
        var sender = senderCountry?.Trim().ToUpperInvariant();
        if (destination is { Length: > 0 } && !SameCountry(destination, sender))
        {
            // Postal convention keeps the country name in capitals on its own line.
            Add(lines, (CountryName ?? CountryNames.Name(destination, language ?? CountryNames.LanguageOf(sender))
                    ?? destination)
                .ToUpperInvariant());
        }

        return lines;
    }

    /// <summary>The lines joined for addresses kept on one line, such as a reply label.</summary>
    public string OneLine(string separator = ", ", string? senderCountry = null, string? language = null)
        => string.Join(separator, Lines(senderCountry ?? Country, language));

    /// <summary>The lines as they are printed: one line per <c>'\n'</c>.</summary>
    public string ToMultiline(string? senderCountry = null, string? language = null)
        => string.Join('\n', Lines(senderCountry, language));

    // GB and UK both name the United Kingdom.
    private static bool SameCountry(string country, string? sender)
        => sender is not null && (country == sender || (country is "GB" or "UK") && sender is "GB" or "UK");

    private static void Add(List<string> lines, string? line)
    {
        // Blank parts leave no empty line, and kept lines are trimmed.
        if (!string.IsNullOrWhiteSpace(line))
        {
            lines.Add(line.Trim());
        }
    }

    private static string? Join(string separator, params ReadOnlySpan<string?> parts)
    {
        var kept = new List<string>(parts.Length);
        foreach (var part in parts)
        {
            if (!string.IsNullOrWhiteSpace(part))
            {
                kept.Add(part.Trim());
            }
        }
        // Null rather than empty, so Add leaves the line out when every part is missing.
        return kept.Count == 0 ? null : string.Join(separator, kept);
    }
}

/// <summary>
/// Country names for the address's last line, in German, English and French.
/// </summary>
internal static class CountryNames
{
    /// <summary>
    /// Ordinal and case-sensitive. The keys are upper-case, and Lines upper-cases the code before
    /// the lookup.
    /// </summary>
    private static readonly Dictionary<string, (string De, string En, string Fr)> Names =
        new(StringComparer.Ordinal)
        {
            ["AT"] = ("Österreich", "Austria", "Autriche"),
            ["AU"] = ("Australien", "Australia", "Australie"),
            ["BE"] = ("Belgien", "Belgium", "Belgique"),
            ["CA"] = ("Kanada", "Canada", "Canada"),
            ["CH"] = ("Schweiz", "Switzerland", "Suisse"),
            ["CZ"] = ("Tschechien", "Czechia", "Tchéquie"),
            ["DE"] = ("Deutschland", "Germany", "Allemagne"),
            ["DK"] = ("Dänemark", "Denmark", "Danemark"),
            ["ES"] = ("Spanien", "Spain", "Espagne"),
            ["FI"] = ("Finnland", "Finland", "Finlande"),
            ["FR"] = ("Frankreich", "France", "France"),
            ["GB"] = ("Vereinigtes Königreich", "United Kingdom", "Royaume-Uni"),
            ["UK"] = ("Vereinigtes Königreich", "United Kingdom", "Royaume-Uni"),
            ["IE"] = ("Irland", "Ireland", "Irlande"),
            ["IT"] = ("Italien", "Italy", "Italie"),
            ["JP"] = ("Japan", "Japan", "Japon"),
            ["LI"] = ("Liechtenstein", "Liechtenstein", "Liechtenstein"),
            ["LU"] = ("Luxemburg", "Luxembourg", "Luxembourg"),
            ["NL"] = ("Niederlande", "Netherlands", "Pays-Bas"),
            ["NO"] = ("Norwegen", "Norway", "Norvège"),
            ["PL"] = ("Polen", "Poland", "Pologne"),
            ["PT"] = ("Portugal", "Portugal", "Portugal"),
            ["SE"] = ("Schweden", "Sweden", "Suède"),
            ["US"] = ("Vereinigte Staaten", "United States", "États-Unis"),
        };

    /// <summary>The country's name in one of the three languages, or null when unlisted.</summary>
    public static string? Name(string country, string language)
        => !Names.TryGetValue(country, out (string De, string En, string Fr) name) ? null : language.Trim().ToLowerInvariant() switch
        {
            "de" => name.De,
            "fr" => name.Fr,
            _ => name.En,
        };

    /// <summary>
    /// The language a sending country names other countries in: German for the German-speaking
    /// countries, French for Luxembourg, France and Belgium, English for the rest.
    /// </summary>
    public static string LanguageOf(string? country) => country switch
    {
        "DE" or "AT" or "CH" or "LI" => "de",
        "LU" or "FR" or "BE" => "fr",
        _ => "en",
    };
}
