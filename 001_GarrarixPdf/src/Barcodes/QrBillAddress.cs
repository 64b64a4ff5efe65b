using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Barcodes;

/// <summary>A structured address of a Swiss QR bill.</summary>
/// <param name="Name">The name in one line: the given and the family name of a person, or the name of a company or an institution, up to 70 characters.</param>
/// <param name="Street">The street, at most 70 characters.</param>
/// <param name="HouseNumber">The number of the house in the street, at most 16 characters.</param>
/// <param name="PostalCode">The postal code, at most 16 characters.</param>
/// <param name="Town">The town, at most 35 characters.</param>
/// <param name="Country">The ISO 3166-1 alpha-2 code of the country, upper case, two letters such as <c>CH</c>.</param>
public sealed record QrBillAddress(string Name, string? Street, string? HouseNumber, string PostalCode, string Town, string Country)
{
    /// <summary>
    /// Only the first problem is reported; the throw leaves the loop.
    /// </summary>
    internal void Check(string parameter)
    {
        foreach ((int element, string message) in Problems())
        {
            throw new ArgumentException(message, parameter);
        }
    }

    /// <summary>
    /// Element numbers count from the "S" line at 0 in PayloadLines, so 1 is the name and 6 the
    /// country.
    /// </summary>
    internal IEnumerable<(int Element, string Message)> Problems()
    {
        (int, string)?[] problems =
        {
            Limit(Name, 70, "name", 1, required: true),
            Limit(Street, 70, "street", 2),
            Limit(HouseNumber, 16, "house number", 3),
            Limit(PostalCode, 16, "postal code", 4, required: true),
            Limit(Town, 35, "town", 5, required: true),
        };
        // The checks run in element order and yield at most one problem per element.
        foreach ((int, string)? problem in problems)
        {
            if (problem is { } found)
            {
                yield return found;
            }
        }

        // Country is checked for null as well, since a non-nullable reference is not enforced at
        // run time.
        if (Country is null || Country.Length != 2 || !Country.All(char.IsAsciiLetterUpper))
        {
            yield return (6, "The country of an address is a two-letter upper-case code such as CH, not '" + Country + "'.");
        }
    }

    internal IEnumerable<string> PayloadLines()
    {
        // "S" marks a structured address. A missing street or house number becomes an empty line,
        // so there are always seven lines.
        return new[] { "S", Name, Street ?? string.Empty, HouseNumber ?? string.Empty, PostalCode, Town, Country };
    }

    /// <summary>The address as it is printed beside the code: the country is put before the postal code, except for Switzerland.</summary>
    internal IEnumerable<string> DisplayLines()
    {
        yield return Name;
        // Blank parts are skipped, and the line is left out when both are blank.
        string line = string.Join(' ', new[] { Street, HouseNumber }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (line.Length > 0)
        {
            yield return line;
        }
        // Country "DE", postal code "1234" and town "Ort" print as "DE-1234 Ort"; with "CH" it is
        // "1234 Ort".
        yield return (Country == "CH" ? string.Empty : Country + "-") + PostalCode + " " + Town;
    }

    /// <summary>
    /// Checks run in order and only the first failure is returned: required, then length and line
    /// breaks, then single line, then character set.
    /// </summary>
    private static (int, string)? Limit(string? value, int length, string what, int offset, bool required = false)
    {
        if (required && string.IsNullOrWhiteSpace(value))
        {
            return (offset, "The " + what + " of an address is required.");
        }
        if (value is not null && (value.Length > length || value.Contains('\n', StringComparison.Ordinal) || value.Contains('\r', StringComparison.Ordinal)))
        {
            return (offset, $"The {what} of an address may be up to {length} characters on one line.");
        }
        if (PaymentChecks.SingleLineProblem(value) is { } line)
        {
            return (offset, line);
        }
        return PaymentCharacters.Problem(value, what + " of an address", "Swiss Payment Standards") is { } problem
            ? (offset, problem)
            : null;
    }
}

/// <summary>One reason a Swiss QR bill does not meet the standard.</summary>
/// <param name="Line">The number of the information line the problem is about, or <c>0</c> for one that concerns no single line.</param>
/// <param name="Field">The name of the information in the text of that line.</param>
/// <param name="Message">What is wrong with it.</param>
public sealed record QrBillProblem(int Line, string Field, string Message)
{
    /// <inheritdoc/>
    public override string ToString() => Line != 0 ? $"line {Line} {Field}: {Message}" : $"{Field}: {Message}";
}
