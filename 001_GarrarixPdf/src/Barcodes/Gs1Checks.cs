using System.Globalization;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Checks GS1 element strings: the length and characters of each value, the
/// checks the application identifier table names for its components, which
/// application identifiers may or must appear together, and the GS1 check
/// digits and check character pairs.
/// </summary>
internal static class Gs1Checks
{
    /// <summary>The 20 characters of GS1 character set 82 that are neither letters nor digits.</summary>
    private const string Cset82Symbols = "!\"%&'()*+,-./:;<=>?_";

    /// <summary>
    /// Character set 82 in ISO 7-bit code order. A character's value in the
    /// check character pair calculation is its index in this string.
    /// </summary>
    private const string Cset82Order =
        "!\"%&'()*+,-./0123456789:;<=>?ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";

    /// <summary>The characters of a check character pair, indexed by their value.</summary>
    private const string Cset32 = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>The characters an importer index may be.</summary>
    private const string ImporterIndexes =
        "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";

    /// <summary>The weights of a check character pair: the first 97 primes.</summary>
    private static readonly int[] Primes = FirstPrimes(97);

    /// <summary>
    /// Checks one element string value against what the table into the
    /// syntax engine says about its application identifier.
    /// </summary>
    public static void CheckValue(Gs1ApplicationIdentifier ai, string value)
    {
        // The whole value's length is checked before it is split into components.
        if (value.Length < ai.MinLength || value.Length > ai.MaxLength)
        {
            var needed = ai.MinLength == ai.MaxLength
                ? $"{ai.MaxLength}"
                : $"{ai.MinLength} to {ai.MaxLength}";
            throw new Gs1Exception(ai.Ai,
                $"The value of ({ai.Ai}) {ai.Title} has {needed} characters, not {value.Length}: '{value}'.");
        }

        var rest = value.AsSpan();
        var position = 0;
        foreach (var component in ai.Components)
        {
            // When the value ends early, the components after it are not checked at all. The
            // overall length was already checked against the identifier's minimum and maximum.
            if (rest.IsEmpty)
                break;

            // A fixed length component takes exactly its length; a variable one
            // takes what is left, up to its maximum.
            var take = component.IsFixedLength
                ? component.MaxLength
                : Math.Min(rest.Length, component.MaxLength);
            // Only a fixed length component can ask for more than is left.
            if (rest.Length < take)
                throw new Gs1Exception(ai.Ai,
                    $"The value of ({ai.Ai}) {ai.Title} is too short: '{value}'.");

            var part = rest[..take];
            // position is where this component starts in the whole value, so character errors
            // report a position in the full value.
            CheckCharacters(ai, component, part, position, value);
            foreach (var check in component.Checks)
            {
                var problem = Lint(check, part);
                if (problem is not null)
                    throw new Gs1Exception(ai.Ai,
                        $"The value of ({ai.Ai}) {ai.Title} {problem}: '{value}'.");
            }
            // Each component takes its characters off the front of what is left.
            rest = rest[take..];
            position += take;
        }
    }

    /// <summary>
    /// Checks the element strings that appear together: no application
    /// identifier repeated with another value, none together with one its
    /// entry excludes, every one with what its entry requires, and the keys
    /// a digital signature signs sent with their serial component.
    /// </summary>
    public static void CheckAssociations(IReadOnlyList<Gs1Element> elements)
    {
        // Each check throws on the first problem it finds, so this order decides which error is
        // reported when several apply.
        CheckRepeats(elements);
        CheckExclusions(elements);
        CheckRequirements(elements);
        CheckDigitalSignatureKey(elements);
    }

    /// <summary>
    /// Checks that when (8030) DIGSIG is present, (253), (255) and (8003) are
    /// sent with the serial component the signature needs.
    /// </summary>
    public static void CheckDigitalSignatureKey(IReadOnlyList<Gs1Element> elements)
    {
        if (!elements.Any(e => e.Ai == "8030"))
            return;

        // A value exactly at the identifier's minimum length is treated as having no serial
        // component.
        foreach (var element in elements)
            if (element.Ai is "253" or "255" or "8003" &&
                element.Value.Length == element.Identifier.MinLength)
                throw new Gs1Exception(element.Ai,
                    $"({element.Ai}) {element.Identifier.Title} needs its serial component when (8030) DIGSIG signs it.");
    }

    /// <summary>
    /// Checks that no Application Identifier appears twice with different
    /// values: one may occur several times as long as its value is identical.
    /// </summary>
    public static void CheckRepeats(IReadOnlyList<Gs1Element> elements)
    {
        foreach (var element in elements)
            if (elements.Any(e => e.Ai == element.Ai && e.Value != element.Value))
                throw new Gs1Exception(element.Ai,
                    $"({element.Ai}) appears twice with different values.");
    }

    /// <summary>
    /// Checks that no Application Identifier appears together with one that
    /// its entry excludes.
    /// </summary>
    public static void CheckExclusions(IReadOnlyList<Gs1Element> elements)
    {
        // Repeats of one identifier count once.
        var present = elements.Select(e => e.Ai).Distinct(StringComparer.Ordinal).ToArray();
        foreach (var element in elements)
        {
            var identifier = element.Identifier;
            foreach (var excluded in identifier.Excludes)
            {
                var other = present.FirstOrDefault(
                    p => p != element.Ai && Gs1ApplicationIdentifier.Matches(excluded, p));
                if (other is not null)
                    throw new Gs1Exception(element.Ai,
                        $"({element.Ai}) {identifier.Title} must not appear together with ({other}) {Gs1ApplicationIdentifier.Find(other)?.Title}.");
            }
        }
    }

    /// <summary>
    /// Checks that every element string is accompanied by what its entry
    /// requires: each requirement lists alternatives, a '+' in an alternative
    /// joins what must appear together, and one alternative must be wholly
    /// present.
    /// </summary>
    public static void CheckRequirements(IReadOnlyList<Gs1Element> elements)
    {
        // Present includes the element itself, so an alternative naming the element's own
        // identifier is met by the element.
        var present = elements.Select(e => e.Ai).Distinct(StringComparer.Ordinal).ToArray();
        foreach (var element in elements)
        {
            var identifier = element.Identifier;
            foreach (var alternatives in identifier.Requires)
            {
                // An alternative such as "02+37" is met only when both are present. Any one met
                // alternative satisfies the whole requirement.
                var matched = alternatives.Any(alternative => alternative
                    .Split('+')
                    .All(needed => present.Any(p =>
                        Gs1ApplicationIdentifier.Matches(needed, p))));
                if (!matched)
                {
                    // Alternatives ["01", "02+37"] are shown as "(01) or (02) with (37)".
                    var shown = string.Join(
                        " or ",
                        alternatives.Select(a => string.Join(" with ", a.Split('+').Select(x => $"({x})"))));
                    throw new Gs1Exception(element.Ai,
                        $"({element.Ai}) {identifier.Title} needs {shown} in the same element string.");
                }
            }
        }
    }

    /// <summary>GS1 modulus 10 check digit of a digit string.</summary>
    public static int CheckDigit(ReadOnlySpan<char> digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            // The digits nearest the check digit are multiplied by 3, then 1,
            // alternating.
            var fromRight = digits.Length - i;
            // The weight counts from the right, so the same digits give the same result whatever
            // the total length.
            var weight = fromRight % 2 == 1 ? 3 : 1;
            sum += (digits[i] - '0') * weight;
        }
        // The outer modulus turns 10 into 0 when the sum is already a multiple of 10. For "12345"
        // the weights are 3,1,3,1,3, the sum is 33, and the check digit is 7.
        return (10 - sum % 10) % 10;
    }

    /// <summary>GS1 mod 10 Check Character of a digit string.</summary>
    public static char CheckCharacter(ReadOnlySpan<char> digits) =>
        (char)('0' + CheckDigit(digits));

    /// <summary>
    /// Whether a key value (a GTIN-8, GTIN-12, GTIN-13 or GTIN-14, an SSCC or
    /// a GLN) is the right length and its last character is its check digit.
    /// </summary>
    public static bool IsKey(string key, int length) =>
        key is not null && key.Length == length && key.All(char.IsAsciiDigit) &&
        CheckCharacter(key.AsSpan(0, length - 1)) == key[^1];

    /// <summary>Whether <paramref name="gtin"/> is a valid GTIN-8, GTIN-12, GTIN-13 or GTIN-14.</summary>
    public static bool IsGtin(string gtin) =>
        gtin is not null && gtin.Length is 8 or 12 or 13 or 14 && IsKey(gtin, gtin.Length);

    /// <summary>Whether <paramref name="c"/> is in GS1 character set 39.</summary>
    public static bool IsCset39(char c) => c is >= '0' and <= '9' or >= 'A' and <= 'Z' or '#' or '-' or '/';

    /// <summary>Whether <paramref name="c"/> is in GS1 character set 82.</summary>
    public static bool IsCset82(char c) => char.IsAsciiLetterOrDigit(c) || Cset82Symbols.Contains(c);

    /// <summary>
    /// The check character pair of <paramref name="data"/>, the characters
    /// before the pair in GS1 character set 82: each character's value is
    /// multiplied by a prime, the first prime for the last character and so
    /// on leftwards, and the sum modulo 1021 is written as two characters of
    /// <see cref="Cset32"/>.
    /// </summary>
    public static string CheckCharacterPair(ReadOnlySpan<char> data)
    {
        if (data.Length > Primes.Length)
            throw new ArgumentException(
                $"A check character pair covers at most {Primes.Length} characters.", nameof(data));
        var sum = 0;
        for (var i = 0; i < data.Length; i++)
            sum += Cset82Order.IndexOf(data[^(i + 1)], StringComparison.Ordinal) * Primes[i];
        sum %= 1021;
        // The sum is below 1021, which is under 32 × 32, so the high five bits and the low five
        // bits each index one of the 32 characters. For example, 1020 gives 1020 >> 5 = 31 and
        // 1020 & 31 = 28.
        return new string([Cset32[sum >> 5], Cset32[sum & 31]]);
    }

    /// <summary>
    /// Checks that every character of a component is in its character set;
    /// base64url padding at the end of a character set 64 component is left
    /// out of the check.
    /// </summary>
    private static void CheckCharacters(Gs1ApplicationIdentifier ai, Gs1Component component,
        ReadOnlySpan<char> part, int position, string value)
    {
        var data = part;
        if (component.CharacterSet == Gs1CharacterSet.Cset64)
        {
            // Padding is trimmed first so that '=' is not rejected as a character outside
            // base64url.
            var length = Cset64Padding(part)
                ?? throw new Gs1Exception(ai.Ai,
                    $"The value of ({ai.Ai}) {ai.Title} has invalid base64url padding: '{value}'.");
            data = part[..length];
        }

        for (var i = 0; i < data.Length; i++)
        {
            var c = data[i];
            if (InCharacterSet(component.CharacterSet, c))
                continue;
            var allowed = component.CharacterSet switch
            {
                Gs1CharacterSet.Numeric => "digits only",
                Gs1CharacterSet.Cset39 => "digits, upper-case letters and # - / only",
                Gs1CharacterSet.Cset64 => "the base64url alphabet only",
                _ => "the GS1 character set 82 only",
            };
            throw new Gs1Exception(ai.Ai,
                $"The value of ({ai.Ai}) {ai.Title} takes {allowed}; '{c}' at position {position + i + 1} is not allowed: '{value}'.");
        }
    }

    /// <summary>Whether <paramref name="c"/> is in the character set <paramref name="set"/>.</summary>
    private static bool InCharacterSet(Gs1CharacterSet set, char c) => set switch
    {
        Gs1CharacterSet.Numeric => char.IsAsciiDigit(c),
        Gs1CharacterSet.Cset39 => IsCset39(c),
        Gs1CharacterSet.Cset64 => char.IsAsciiLetterOrDigit(c) || c is '-' or '_',
        _ => IsCset82(c),
    };

    /// <summary>
    /// The length of a base64url value without its '=' padding, or null when
    /// the padding is longer than two characters or the padded length is not
    /// a multiple of four.
    /// </summary>
    private static int? Cset64Padding(ReadOnlySpan<char> part)
    {
        var padding = 0;
        while (padding < part.Length && part[part.Length - padding - 1] == '=')
            padding++;
        // Without padding any length passes. With one or two '=' the full length must be a
        // multiple of four, and more than two '=' fails.
        if (padding <= 2 && (padding <= 0 || part.Length % 4 == 0))
            return part.Length - padding;
        return null;
    }

    /// <summary>
    /// Runs one named check of the application identifier table on a
    /// component; returns what is wrong with it, or null when it passes.
    /// </summary>
    internal static string? Lint(string check, ReadOnlySpan<char> part) => check switch
    {
        "csetnumeric" => AllIn(part, Gs1CharacterSet.Numeric) ? null : "takes digits only",
        "cset39" => AllIn(part, Gs1CharacterSet.Cset39) ? null : "takes digits, upper-case letters and # - / only",
        "cset64" => Cset64Padding(part) is { } length && AllIn(part[..length], Gs1CharacterSet.Cset64)
            ? null : "is not base64url data",
        "cset82" => AllIn(part, Gs1CharacterSet.Cset82) ? null : "takes the GS1 character set 82 only",
        "csum" => CheckDigitProblem(part),
        "csumalpha" => CheckPair(part),
        "gcppos1" => CompanyPrefix(part) ? null : "does not start with a GS1 Company Prefix (at least four digits)",
        "gcppos2" => part.Length >= 2 && CompanyPrefix(part[1..])
            ? null : "does not hold a GS1 Company Prefix (at least four digits) after its first digit",
        "yymmdd" => Digits(part, 6) && Date(part, false) ? null : "is not a valid date YYMMDD",
        "yymmd0" => Digits(part, 6) && Date(part, true) ? null : "is not a valid date YYMMDD",
        "yyyymmdd" => Digits(part, 8) && FullDate(part, false) ? null : "is not a valid date YYYYMMDD",
        "yyyymmd0" => Digits(part, 8) && FullDate(part, true) ? null : "is not a valid date YYYYMMDD",
        "hhmi" => Digits(part, 4) && Number(part[..2]) <= 23 && Number(part[2..]) <= 59
            ? null : "is not a valid time HHMM",
        "hh" => Digits(part, 2) && Number(part) <= 23 ? null : "is not a valid hour",
        "mi" => Digits(part, 2) && Number(part) <= 59 ? null : "is not a valid minute",
        "ss" => Digits(part, 2) && Number(part) <= 59 ? null : "is not a valid second",
        "yesno" => part is "0" or "1" ? null : "is 0 or 1",
        "zero" => !part.IsEmpty && !part.ContainsAnyExcept('0') ? null : "must be the digit 0",
        "nonzero" => AllIn(part, Gs1CharacterSet.Numeric) && part.ContainsAnyExcept('0')
            ? null : "must not be all zeros",
        "nozeroprefix" => AllIn(part, Gs1CharacterSet.Numeric) && (part.IsEmpty || part[0] != '0')
            ? null : "must not start with 0",
        "hasnondigit" => part.ContainsAnyExceptInRange('0', '9')
            ? null : "needs at least one character that is not a digit",
        "hyphen" => !part.IsEmpty && !part.ContainsAnyExcept('-') ? null : "may only end with a hyphen (-)",
        "winding" => part is "0" or "1" or "9" ? null : "has a winding direction other than 0, 1 or 9",
        "mediatype" => Digits(part, 2) && Number(part) is >= 1 and <= 10 or >= 80 and <= 99
            ? null : "is not an AIDC media type (01 to 10, or 80 to 99)",
        "pieceoftotal" => PieceOfTotal(part)
            ? null : "is not a piece number and a total (piece 01 or more, not above the total)",
        "posinseqslash" => PositionInSequence(part) ? null : "is not a position and a count such as 1/2",
        "importeridx" => part.Length == 1 && ImporterIndexes.Contains(part[0])
            ? null : "is not a valid importer index",
        "iso3166" => Gs1CodeLists.Iso3166Numeric.Contains(part.ToString())
            ? null : "is not an ISO 3166 country code",
        "iso3166999" => part is "999" || Gs1CodeLists.Iso3166Numeric.Contains(part.ToString())
            ? null : "is not an ISO 3166 country code or 999",
        "iso3166alpha2" => Gs1CodeLists.Iso3166Alpha2.Contains(part.ToString())
            ? null : "is not an ISO 3166 alpha-2 country code",
        "iso4217" => Gs1CodeLists.Iso4217Numeric.Contains(part.ToString())
            ? null : "is not an ISO 4217 currency code",
        "iso5218" => part is "0" or "1" or "2" or "9" ? null : "is not an ISO/IEC 5218 sex code (0, 1, 2 or 9)",
        "packagetype" => Gs1CodeLists.PackageTypes.Contains(part.ToString())
            ? null : "is not a package type code of UN/ECE Recommendation 21",
        "iban" => Iban(part) ? null : "is not a valid IBAN",
        "pcenc" => PercentEncoding(part) ? null : "has an invalid percent escape",
        "latitude" => Digits(part, 10) && Number(part) <= 1800000000L ? null : "is not a valid latitude",
        "longitude" => Digits(part, 10) && Number(part) <= 3600000000L ? null : "is not a valid longitude",
        "couponcode" => Gs1Coupons.CheckCouponCode(part),
        "couponposoffer" => Gs1Coupons.CheckPositiveOffer(part),
        _ => throw new InvalidOperationException($"The GS1 table names the unknown check '{check}'."),
    };

    /// <summary>Whether every character of <paramref name="part"/> is in <paramref name="set"/>.</summary>
    private static bool AllIn(ReadOnlySpan<char> part, Gs1CharacterSet set)
    {
        foreach (var c in part)
            if (!InCharacterSet(set, c))
                return false;
        return true;
    }

    /// <summary>Whether <paramref name="part"/> is exactly <paramref name="length"/> digits.</summary>
    private static bool Digits(ReadOnlySpan<char> part, int length) =>
        part.Length == length && !part.ContainsAnyExceptInRange('0', '9');

    /// <summary>What is wrong with the check digit at the end of a digit string, or null.</summary>
    private static string? CheckDigitProblem(ReadOnlySpan<char> part)
    {
        if (part.IsEmpty || part.ContainsAnyExceptInRange('0', '9'))
            return "has no check digit after digits only";
        // The last character is the check digit. Everything before it is weighted.
        var expected = CheckDigit(part[..^1]);
        if (part[^1] - '0' != expected)
            return $"has the wrong check digit (expected {expected})";
        return null;
    }

    /// <summary>What is wrong with the check character pair at the end of a value, or null.</summary>
    private static string? CheckPair(ReadOnlySpan<char> part)
    {
        if (part.Length < 2)
            return "does not end with a check character pair";
        // This returns a message instead of letting CheckCharacterPair throw its ArgumentException
        // out of Lint.
        if (part.Length - 2 > Primes.Length)
            return $"is too long for a check character pair (at most {Primes.Length} characters before it)";
        // This runs before the pair is computed because a character outside set 82 has no index in
        // Cset82Order. IndexOf would return -1 and make the sum negative.
        if (!AllIn(part[..^2], Gs1CharacterSet.Cset82))
            return "takes the GS1 character set 82 only";
        var expected = CheckCharacterPair(part[..^2]);
        if (!part[^2..].SequenceEqual(expected.AsSpan()))
            return $"has the wrong check character pair (expected {expected})";
        return null;
    }

    /// <summary>
    /// The first <paramref name="count"/> primes, by trial division. Prime
    /// six for example is 13.
    /// </summary>
    private static int[] FirstPrimes(int count)
    {
        var found = new int[count];
        var n = 0;
        for (var candidate = 2; n < count; candidate++)
        {
            var prime = true;
            // The loop only divides by primes up to the square root of the candidate. The long
            // cast keeps the square from overflowing. With count 97 the last prime found is 509.
            for (var i = 0; i < n && (long)found[i] * found[i] <= candidate; i++)
                if (candidate % found[i] == 0)
                {
                    prime = false;
                    break;
                }
            if (prime)
                found[n++] = candidate;
        }
        return found;
    }

    /// <summary>Whether a value starts with a GS1 Company Prefix of at least four digits, the <c>gcppos1</c> check.</summary>
    private static bool CompanyPrefix(ReadOnlySpan<char> value) =>
        value.Length >= 4 && value[..4].IndexOfAnyExceptInRange('0', '9') < 0;

    /// <summary>
    /// Whether a YYYYMMDD value is a real date, a zero day allowed when
    /// <paramref name="zeroDay"/> is set: the <c>yyyymmdd</c> and
    /// <c>yyyymmd0</c> checks.
    /// </summary>
    private static bool FullDate(ReadOnlySpan<char> part, bool zeroDay)
    {
        int year = (int)Number(part[..4]);
        var month = (int)Number(part[4..6]);
        // The month and year are checked before DaysInMonth, which throws for a month outside 1 to
        // 12 or a year below 1. Four digits cannot exceed 9999.
        if (year < 1 || month is < 1 or > 12)
            return false;

        var day = (int)Number(part[6..8]);
        // A zero day is decided before DaysInMonth is reached.
        if (day == 0)
            return zeroDay;

        return day <= DateTime.DaysInMonth(year, month);
    }

    /// <summary>
    /// Whether a value is a piece number followed by a total of pieces, both
    /// of the same length: neither is empty nor zero, and the piece does not
    /// exceed the total, for example 0102 for piece 01 of total 02.
    /// </summary>
    private static bool PieceOfTotal(ReadOnlySpan<char> part)
    {
        // The value splits into two halves of equal width, so the length must be even and
        // non-zero. Every character must be a digit before Number parses it.
        if (part.IsEmpty || part.Length % 2 != 0 || part.IndexOfAnyExceptInRange('0', '9') >= 0)
            return false;
        var half = part.Length / 2;
        var piece = Number(part[..half]);
        var total = Number(part[half..]);
        return piece >= 1 && total >= 1 && piece <= total;
    }

    /// <summary>
    /// Whether a value is a position and a count: a number, one slash and
    /// another number, for example 1/2, without leading zeros and with the
    /// position not above the count.
    /// </summary>
    private static bool PositionInSequence(ReadOnlySpan<char> part)
    {
        var slash = part.IndexOf('/');
        // The slash must have digits on both sides. Only the first slash is looked for, so a
        // second slash fails the digit test on the count.
        if (slash <= 0 || slash == part.Length - 1 ||
            part[..slash].IndexOfAnyExceptInRange('0', '9') >= 0 ||
            part[(slash + 1)..].IndexOfAnyExceptInRange('0', '9') >= 0)
            return false;
        // No leading zeros: they would read as a second position or count.
        if (part[0] == '0' || part[slash + 1] == '0')
            return false;
        var position = part[..slash];
        var count = part[(slash + 1)..];
        // Neither number has a leading zero, so a shorter string is the smaller number. At equal
        // length, ordinal comparison orders them as numbers: 9/10 passes and 10/9 fails.
        return position.Length < count.Length ||
            position.Length == count.Length && position.SequenceCompareTo(count) <= 0;
    }

    /// <summary>Whether a YYMMDD value is a real date, a zero day allowed when <paramref name="zeroDay"/> is set: the <c>yymmdd</c> and <c>yymmd0</c> checks.</summary>
    private static bool Date(ReadOnlySpan<char> part, bool zeroDay)
    {
        var month = (int)Number(part[2..4]);
        // The month must be checked first because DaysInMonth throws outside 1 to 12.
        if (month is < 1 or > 12)
            return false;
        var day = (int)Number(part[4..6]);
        // A zero day returns before the year is read.
        if (day == 0)
            return zeroDay;
        // The two year digits are read as a year of this century.
        var year = 2000 + (int)Number(part[..2]);
        return day <= DateTime.DaysInMonth(year, month);
    }

    /// <summary>
    /// Whether an IBAN (ISO 13616) starts with an ISO 3166 alpha-2 country
    /// code and checks out by the ISO 7064 modulus 97 rule. Only digits and
    /// upper case letters are accepted.
    /// </summary>
    private static bool Iban(ReadOnlySpan<char> part)
    {
        // The IBAN must be 11 to 34 characters and begin with a known alpha-2 country code.
        if (part.Length is < 11 or > 34 || !Gs1CodeLists.Iso3166Alpha2.Contains(part[..2].ToString()))
            return false;

        var check = 0;
        for (var i = 0; i < part.Length; i++)
        {
            // Reading from index (i + 4) wrapping round moves the first four characters to the end
            // without copying. The remainder is built a digit at a time, so it never grows past 97
            // × 100.
            var c = part[(i + 4) % part.Length];
            if (char.IsAsciiDigit(c))
                check = (check * 10 + c - '0') % 97;
            else if (char.IsAsciiLetterUpper(c))
                check = (check * 100 + c - 'A' + 10) % 97;
            else
                return false;
        }
        // A valid IBAN leaves remainder 1 under the modulus 97 rule.
        return check == 1;
    }

    /// <summary>
    /// Whether every percent sign in a value is followed by two hexadecimal
    /// digits, for example %2F.
    /// </summary>
    private static bool PercentEncoding(ReadOnlySpan<char> part)
    {
        for (var i = 0; i < part.Length; i++)
        {
            if (part[i] != '%')
                continue;
            // The two characters after a '%' must exist and both be hexadecimal.
            if (i + 2 >= part.Length || !char.IsAsciiHexDigit(part[i + 1]) || !char.IsAsciiHexDigit(part[i + 2]))
                return false;
        }
        return true;
    }

    /// <summary>Parses a run of GS1 digits as a non negative number.</summary>
    private static long Number(ReadOnlySpan<char> digits) =>
        long.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);
}
