namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The ISO-to-KSeF translation tables.
/// </summary>
internal static class KsefFa3Mapping
{
    /// <summary>
    /// Text field caps, counted in Unicode characters: ordinary fields and long-form lines.
    /// </summary>
    public const int MaxText = 256;
    public const int MaxLongText = 512;

    /// <summary>
    /// Reason texts for the prepaid amount (BT-113) and the rounding amount (BT-114).
    /// </summary>
    public const string PrepaidReason = "Zapłacono wcześniej (BT-113)";
    public const string RoundingReason = "Zaokrąglenie (BT-114)";

    /// <summary>
    /// The <c>P_13_x</c>/<c>P_14_x</c> group OSS lines are declared in.
    /// </summary>
    public const string OssGroup = "5";

    /// <summary>
    /// The <c>P_13_x</c> group margin-scheme lines are declared in.
    /// </summary>
    public const string MarginGroup = "11";

    /// <summary>UN/ECE unit codes and the Polish abbreviations printed for them.</summary>
    private static readonly (string Code, string Text)[] Units =
    {
                             ("H87", "szt."), ("C62", "jedn."), ("KGM", "kg"), ("GRM", "g"), ("TNE", "t"),
                             ("HUR", "godz."), ("MIN", "min"), ("DAY", "dzień"), ("WEE", "tydz."), ("MON", "mies."), ("ANN", "rok"), ("LS", "ryczałt"),
                             ("MTR", "m"), ("KMT", "km"), ("MTK", "m2"), ("MTQ", "m3"), ("LTR", "l"), ("KWH", "kWh"), ("MWH", "MWh"),
                             ("PR", "para"), ("SET", "kpl."), ("XPK", "opak."),
    };

    /// <summary>Every rate a standard-rated line may carry, with the group its <c>P_13_x</c>/<c>P_14_x</c> pair is declared in.</summary>
    private static readonly (decimal Rate, string Group)[] Rates =
    {
        (23m, "1"), (22m, "1"), (8m, "2"), (7m, "2"), (5m, "3"), (4m, "4"), (3m, "4"),
    };

    /// <summary>Every group a <c>P_13_x</c>/<c>P_14_x</c> pair may be declared in, in order, so a writer can emit them without its own list.</summary>
    public static readonly IReadOnlyList<string> Groups = ["1", "2", "3", "4", "5", "6_1", "6_2", "6_3", "7", "8", "9", "10", "11"];

    /// <summary>
    /// European Union member states as ISO 3166-1 alpha-2 codes, with Greece as <c>EL</c>, plus <c>XI</c> for Northern Ireland.
    /// </summary>
    public static readonly IReadOnlySet<string> EuCountries = new HashSet<string>(StringComparer.Ordinal)
    {
        "AT", "BE", "BG", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "EL", "HR", "HU", "IE", "IT", "LV", "LT", "LU",
        "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE", "XI",
    };

    /// <summary>
    /// The printed label KSeF shows instead of a raw business-term tag, for invoice-level terms.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> InvoiceLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["BT-10"] = "Referencja nabywcy", ["BT-11"] = "Projekt", ["BT-14"] = "Zamówienie sprzedaży", ["BT-15"] = "Potwierdzenie odbioru",
        ["BT-17"] = "Przetarg", ["BT-19"] = "Konto księgowe nabywcy", ["BT-20"] = "Warunki płatności", ["BT-22"] = "Uwagi",
        ["BT-23"] = "Proces biznesowy", ["BT-83"] = "Tytuł płatności",
    };

    /// <summary>See <see cref="InvoiceLabels"/> - eight line tags.</summary>
    public static readonly IReadOnlyDictionary<string, string> LineLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["BT-127"] = "Uwagi", ["BT-132"] = "Pozycja zamówienia", ["BT-133"] = "Konto księgowe nabywcy", ["BT-139"] = "Powód rabatu",
        ["BT-144"] = "Powód opłaty", ["BT-154"] = "Opis", ["BT-156"] = "Indeks nabywcy", ["BT-159"] = "Kraj pochodzenia",
    };

    /// <summary>
    /// The FA(3) elements that carry a line's classification attributes, in order.
    /// </summary>
    public static readonly IReadOnlyList<string> AttributeElements = ["PKWiU", "PKOB", "GTU", "Procedura"];

    /// <summary>The Polish abbreviation for a unit code, or the code itself when it has none.</summary>
    public static string UnitText(string code)
    {
        foreach ((string unitCode, string text) in Units)
        {
            // Codes match in any case, so "kgm" prints "kg".
            if (string.Equals(unitCode, code, StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
        }

        return code;
    }

    /// <summary>A unit code for a printed unit, with or without its trailing dot; a code-like value (two or three capitals or digits) is
    /// taken as it stands, and anything else is null.</summary>
    public static string? UnitCode(string text)
    {
        string trimmed = text.Trim();
        foreach ((string code, string unitText) in Units)
        {
            // The second test drops trailing dots on both sides, so "szt" matches "szt." and "kg."
            // matches "kg".
            if (string.Equals(unitText, trimmed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(unitText.TrimEnd('.'), trimmed.TrimEnd('.'), StringComparison.OrdinalIgnoreCase))
            {
                return code;
            }
        }

        // A bare "h" is accepted for hours even though the table prints "godz.".
        if (string.Equals(trimmed, "h", StringComparison.OrdinalIgnoreCase))
        {
            return "HUR";
        }

        // The fallback is case-sensitive: "XYZ" is returned as it stands even though no table
        // entry has it, while "kgm" gives null.
        return trimmed.Length is >= 2 and <= 3 && trimmed.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9') ? trimmed : null;
    }

    /// <summary>A party's Polish NIP, from its <c>PL</c> VAT id or else from its tax number, or null when neither holds a valid one.</summary>
    public static string? Nip(Party party)
    {
        // The VAT id is tried first; one without a PL prefix or with a bad checksum falls through
        // to the tax number.
        if (party.VatId is { } vatId)
        {
            string compact = Compact(vatId);
            if (compact.StartsWith("PL", StringComparison.OrdinalIgnoreCase) && IsNip(compact[2..]))
            {
                return compact[2..];
            }
        }

        if (party.TaxNumber is { } taxNumber)
        {
            // Only hyphens and spaces are stripped here, unlike Compact on the VAT id, so a tax
            // number written with dots fails the check.
            string digits = taxNumber.Replace("-", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);
            if (digits.StartsWith("PL", StringComparison.OrdinalIgnoreCase))
            {
                digits = digits[2..];
            }

            if (IsNip(digits))
            {
                return digits;
            }
        }

        return null;
    }

    /// <summary>Whether a value is ten digits with a valid NIP check digit.</summary>
    public static bool IsNip(string text)
    {
        // Besides length and digits, a leading 0, or a 0 in both the second and third places, is
        // rejected before the checksum.
        if (text.Length != 10 || !text.All(char.IsAsciiDigit) || text[0] == '0' || (text[1] == '0' && text[2] == '0'))
        {
            return false;
        }

        ReadOnlySpan<int> weights = [6, 5, 7, 2, 3, 4, 5, 6, 7];
        int sum = 0;
        for (int i = 0; i < 9; i++)
        {
            sum += (text[i] - '0') * weights[i];
        }

        // Example: a weighted sum of 118 leaves 8, so the tenth digit must be 8. A remainder of 10
        // matches no digit, so such numbers are never valid.
        return sum % 11 == text[9] - '0';
    }

    /// <summary>The value without spaces, hyphens and dots.</summary>
    public static string Compact(string value)
        => new string(value.Where(c => c is not (' ' or '-' or '.')).ToArray());

    /// <summary>The KSeF rate phrase for an ISO classification, or null if the classification has none.</summary>
    public static string? RateCode(VatCategory vat, bool polishBuyer)
        => RateCode(vat.Code, vat.Rate, polishBuyer);

    /// <summary>
    /// The standard rate must equal a Rates entry by value (23m and 23.00m both do, 23.5m does not)
    /// and prints without decimals. Reverse charge depends on the buyer: "oo" (group 10) for a
    /// Polish buyer, "np II" (group 9) otherwise.
    /// </summary>
    public static string? RateCode(VatCategoryCode code, decimal? rate, bool polishBuyer) => code switch
    {
        VatCategoryCode.StandardRate => rate is { } value && Rates.Any(r => r.Rate == value)
            ? value.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : null,
        VatCategoryCode.ZeroRated => "0 KR",
        VatCategoryCode.IntraCommunity => "0 WDT",
        VatCategoryCode.Export => "0 EX",
        VatCategoryCode.Exempt => "zw",
        VatCategoryCode.ReverseCharge => polishBuyer ? "oo" : "np II",
        VatCategoryCode.OutsideScope or VatCategoryCode.CanaryIslands or VatCategoryCode.CeutaMelilla => "np I",
        _ => null,
    };

    /// <summary>The group a KSeF rate phrase is declared in, or null for an unknown phrase.</summary>
    public static string? Group(string rateCode)
    {
        foreach ((decimal rate, string group) in Rates)
        {
            // Rates are compared as whole-number text, so "23" matches 23m while "23.0" does not.
            if (rate.ToString("0", System.Globalization.CultureInfo.InvariantCulture) == rateCode)
            {
                return group;
            }
        }

        // Group never yields OssGroup or MarginGroup. It also does not trim its input, unlike
        // Category, so a phrase with surrounding spaces gives null.
        return rateCode switch
        {
            "0 KR" => "6_1",
            "0 WDT" => "6_2",
            "0 EX" => "6_3",
            "zw" => "7",
            "np I" => "8",
            "np II" => "9",
            "oo" => "10",
            _ => null,
        };
    }

    /// <summary>Whether a group carries VAT.</summary>
    public static bool IsTaxed(string group)
        => group is "1" or "2" or "3" or "4";

    /// <summary>The exemption reason code that stands for a margin scheme, or null when there is none.</summary>
    public static string? MarginCode(PolandMarginScheme scheme) => scheme switch
    {
        PolandMarginScheme.TravelAgency => "VATEX-EU-D",
        PolandMarginScheme.UsedGoods => "VATEX-EU-F",
        PolandMarginScheme.WorksOfArt => "VATEX-EU-I",
        PolandMarginScheme.Antiques => "VATEX-EU-J",
        _ => null,
    };

    /// <summary>The printed statement for a margin scheme; used goods unless another scheme is named.</summary>
    public static string MarginText(PolandMarginScheme scheme) => scheme switch
    {
        PolandMarginScheme.TravelAgency => "procedura marży dla biur podróży",
        PolandMarginScheme.WorksOfArt => "procedura marży - dzieła sztuki",
        PolandMarginScheme.Antiques => "procedura marży - przedmioty kolekcjonerskie i antyki",
        _ => "procedura marży - towary używane",
    };

    /// <summary>Whether a line is exempt under one of the margin schemes' exemption codes on an invoice that declares a margin scheme.</summary>
    public static bool IsMarginLine(VatCategory vat, PolandInvoiceData? poland)
        => poland is { MarginScheme: not PolandMarginScheme.None } && vat.Code == VatCategoryCode.Exempt
           && vat.ExemptionReasonCode is "VATEX-EU-D" or "VATEX-EU-F" or "VATEX-EU-I" or "VATEX-EU-J";

    /// <summary>The ids of the lines declared under the OSS scheme - empty when there is no Polish section.</summary>
    public static HashSet<string> OssIds(PolandInvoiceData? poland)
        => poland is null ? [] : new HashSet<string>(poland.OssLineIds, StringComparer.Ordinal);

    /// <summary>The ids of the OSS lines listed as reported before.</summary>
    public static HashSet<string> OssBeforeIds(PolandInvoiceData? poland)
        => poland is null ? [] : new HashSet<string>(poland.OssBeforeLineIds, StringComparer.Ordinal);

    /// <summary>The ids of the OSS lines listed under the order scheme.</summary>
    public static HashSet<string> OssOrderIds(PolandInvoiceData? poland)
        => poland is null ? [] : new HashSet<string>(poland.OssOrderLineIds, StringComparer.Ordinal);

    /// <summary>Whether a standard-rated line is among the given OSS line ids.</summary>
    public static bool IsOssLine(InvoiceLine line, HashSet<string> oss)
        => oss.Count > 0 && line.Id is { } id && oss.Contains(id)
           && line.Vat.Code == VatCategoryCode.StandardRate;

    /// <summary>A KSeF rate phrase as an ISO classification, or null if the phrase is not one this model can carry.</summary>
    public static VatCategory? Category(string rateCode, string? exemptionReason)
    {
        // Surrounding whitespace is ignored here, unlike in Group.
        string text = rateCode.Trim();
        foreach ((decimal rate, _) in Rates)
        {
            if (rate.ToString("0", System.Globalization.CultureInfo.InvariantCulture) == text)
            {
                // Both 23 and 22 map back to their own rate here, while CategoryOfGroup can only
                // give the first rate of a group.
                return VatCategory.Standard(rate);
            }
        }

        // "np II" and "oo" both come back as reverse charge, so the buyer side chosen by RateCode
        // is not recovered.
        return text switch
        {
            "0 KR" => VatCategory.Zero(),
            "0 WDT" => VatCategory.IntraCommunity(null),
            "0 EX" => VatCategory.Export(null),
            "zw" => VatCategory.Exempt(exemptionReason ?? "Zwolnione od podatku", null),
            "np II" or "oo" => VatCategory.ReverseCharge(null),
            "np I" => VatCategory.OutsideScope(null),
            _ => null,
        };
    }

    /// <summary>What a group says the classification was, taking the first rate for a group that holds more than one.</summary>
    public static VatCategory? CategoryOfGroup(string group) => group switch
    {
        "1" => VatCategory.Standard(23m),
        "2" => VatCategory.Standard(8m),
        "3" => VatCategory.Standard(5m),
        "4" => VatCategory.Standard(4m),
        "6_1" => VatCategory.Zero(),
        "6_2" => VatCategory.IntraCommunity(null),
        "6_3" => VatCategory.Export(null),
        "7" => VatCategory.Exempt("Zwolnione od podatku", null),
        "8" => VatCategory.OutsideScope(null),
        "9" or "10" => VatCategory.ReverseCharge(null),
        _ => null,
    };

    /// <summary>
    /// The rate of groups 1 and 2 whose VAT on the net, rounded to two places, lies within 0.01 of the stated VAT, the higher rate first;
    /// null for other groups or when neither rate balances.
    /// </summary>
    public static decimal? RateOfGroup(string group, decimal net, decimal vat)
    {
        // Only groups 1 and 2 are resolved here; group 4, which also holds 3%, is left to
        // CategoryOfGroup, which always reads it as 4%.
        decimal[] candidates = group switch
        {
            "1" => [23m, 22m],
            "2" => [8m, 7m],
            _ => [],
        };

        foreach (decimal rate in candidates)
        {
            // Rounding is to two places away from zero, as in Amount. Example: a net of 0.50 gives
            // 0.12 at 23% and 0.11 at 22%, so a stated VAT of 0.11 balances both, and 23 is
            // returned because it is tried first.
            if (Math.Abs(Math.Round(net * rate / 100m, 2, MidpointRounding.AwayFromZero) - vat) <= 0.01m)
            {
                return rate;
            }
        }

        return null;
    }

    /// <summary>
    /// A fixed-point amount: two places, and nothing else.
    /// </summary>
    public static string Amount(decimal value)
        => Clean(Math.Round(value, 2, MidpointRounding.AwayFromZero)).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A quantity, at up to six places.</summary>
    public static string Quantity(decimal value)
        => Clean(Math.Round(value, 6, MidpointRounding.AwayFromZero)).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A unit price, at up to eight places.</summary>
    public static string Price(decimal value)
        => Clean(Math.Round(value, 8, MidpointRounding.AwayFromZero)).ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The invariant culture keeps the Gregorian yyyy-MM-dd form whatever the current culture is.
    /// </summary>
    public static string Date(DateOnly value)
        => value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Greedy chunks of at most <see cref="MaxText"/> characters, on Unicode code-point boundaries, in source order with
    /// nothing dropped: a surrogate pair is never split across two chunks, and the concatenation of the chunks equals the input exactly.
    /// </summary>
    public static IEnumerable<string> Chunks(string text)
    {
        int start = 0;
        // Empty text yields no chunks at all.
        while (start < text.Length)
        {
            int end = start;
            // The cap counts code points, not UTF-16 units, so a chunk made of surrogate pairs can
            // be up to twice MaxText units long.
            for (int taken = 0; taken < MaxText && end < text.Length; taken++)
            {
                // A high surrogate without a following low half, and a lone low half, each advance
                // by one unit.
                end += CharLength(text, end);
            }

            yield return text.Substring(start, end - start);
            start = end;
        }
    }

    /// <summary>
    /// The length of the text in Unicode characters with leading and trailing whitespace left out and every inner whitespace run counted as one
    /// character, or 0 for empty and all-whitespace text.
    /// </summary>
    public static int TokenLength(string text)
    {
        // A null passed in anyway counts as empty and yields 0.
        text ??= string.Empty;
        return TokenEnd(text, int.MaxValue).Length;
    }

    /// <summary>Whether a value has at least one non-whitespace character and a <see cref="TokenLength"/> of no more than <paramref name="max"/>.</summary>
    public static bool Fits(string text, int max)
    {
        int run = TokenLength(text);
        // All-whitespace text has length 0 and never fits, and a max below 1 can never be met.
        return run >= 1 && run <= max;
    }

    /// <summary>
    /// The longest prefix of <paramref name="text"/> that <see cref="Fits"/> <paramref name="max"/>, trimmed, or null when none does -
    /// including text with no non-whitespace character at all.
    /// </summary>
    public static string? Fit(string text, int max)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        (int prefix, int used) = TokenEnd(text, max);
        // No non-whitespace character fits: the text is all whitespace, or max is below 1.
        if (used == 0)
        {
            return null;
        }

        // A text that fits whole comes back exactly as given, surrounding whitespace included.
        // Only a cut prefix is trimmed, and only of the same four whitespace characters: "  ab  cd
        // " with max 4 gives "ab  c".
        return prefix == text.Length ? text : text[..prefix].Trim(' ', '\t', '\r', '\n');
    }

    /// <summary>
    /// The end of the longest prefix that <see cref="Fits"/> <paramref name="max"/> - or of the whole string, when
    /// nothing has to be taken off - with its counted length. A character adds one, or two when a whitespace run precedes it.
    /// </summary>
    private static (int End, int Length) TokenEnd(string text, int max)
    {
        int end = 0;
        int run = 0;
        bool separator = false;

        for (int at = 0; at < text.Length; at += CharLength(text, at))
        {
            // Only tab, LF, CR and space count as whitespace here; any other space character is
            // counted as an ordinary character.
            if (text[at] is '\t' or '\n' or '\r' or ' ')
            {
                // Only a whitespace run after a counted character becomes a separator. Leading
                // whitespace therefore adds nothing, and trailing whitespace adds nothing either,
                // since the separator is charged only when another character follows.
                separator = run > 0;
                continue;
            }

            // The separator is charged to the character after the run. For "  ab  cd  " the count
            // goes a=1, b=2, c=4, d=5; with a max of 4 the end stops just after "c".
            int length = run + (separator ? 2 : 1);
            if (length > max)
            {
                return (end, run);
            }

            int characters = at + CharLength(text, at);
            end = characters;
            separator = false;
            run = length;
        }

        // When everything fits, the end is the full length, trailing whitespace included, which
        // lets Fit hand the text back untouched.
        return (text.Length, run);
    }

    /// <summary>A character as <see cref="Chunks"/> takes it - two UTF-16 units for a surrogate pair, whose low half stands alone otherwise.</summary>
    private static int CharLength(string text, int index)
        => char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]) ? 2 : 1;

    /// <summary>
    /// A zero of either sign or any scale becomes plain 0m, so an amount that rounds to zero from
    /// below prints "0.00" without a minus sign; 2.345 prints "2.35".
    /// </summary>
    private static decimal Clean(decimal value)
        => value == 0m ? 0m : value;
}
