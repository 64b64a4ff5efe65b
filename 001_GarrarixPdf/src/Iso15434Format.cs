using Garrarix.Pdf.Barcodes;

namespace Garrarix.Pdf;

/// <summary>One format of an ISO/IEC 15434 message: a two-digit header and its body.</summary>
/// <remarks>
/// The body of format 05 holds GS1 Application Identifiers and their values, separated
/// by GS. The body of format 06 holds data elements, each a data identifier of up to
/// three digits and a capital letter followed by its value, separated by GS.
/// </remarks>
/// <param name="Header">Two digits, such as "05" or "06".</param>
/// <param name="Data">The body, its elements separated by GS.</param>
public sealed record Iso15434Format(string Header, string Data)
{
    /// <summary>The body split at GS.</summary>
    public IReadOnlyList<string> Elements => Data.Split(Iso15434Message.GroupSeparator);

    /// <summary>A format 06 body of data identifiers, each value checked against the catalogue.</summary>
    /// <exception cref="ArgumentException">An identifier or value the catalogue refuses.</exception>
    public static Iso15434Format DataIdentifiers(
        params ReadOnlySpan<(string Identifier, string Value)> elements)
    {
        if (elements.IsEmpty)
            throw new ArgumentException("A format 06 envelope needs at least one data element.", nameof(elements));
        var result = new string[elements.Length];
        for (var i = 0; i < elements.Length; i++)
        {
            var (identifier, value) = elements[i];
            ArgumentNullException.ThrowIfNull(identifier, nameof(elements));
            ArgumentNullException.ThrowIfNull(value, nameof(elements));
            // One to four characters, the last a capital letter, the rest digits. A single letter
            // passes because the digits test is then over an empty string.
            if (identifier.Length is > 4 or 0 || char.IsAsciiLetterUpper(identifier[^1]) == false
                || identifier[..^1].All(char.IsAsciiDigit) == false)
                throw new ArgumentException($"'{identifier}' is not a data identifier (up to three digits and a capital letter).", nameof(elements));
            DataIdentifier.Check(identifier, value);
            // The value follows the identifier directly; DataIdentifier.Split finds the boundary
            // at the first capital letter.
            result[i] = identifier + value;
        }
        // GS goes only between elements, never after the last.
        return new Iso15434Format("06", string.Join(Iso15434Message.GroupSeparator, result));
    }

    /// <summary>A format 05 body of GS1 elements.</summary>
    public static Iso15434Format Gs1(Gs1ElementString data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Every pair of AI and value is joined by GS, fixed-length ones too.
        return new Iso15434Format("05", string.Join(Iso15434Message.GroupSeparator, data.Select(e => e.Ai + e.Value)));
    }

    /// <summary>The data identifiers of a format 06 body; the identifier keeps its leading zero.</summary>
    public IReadOnlyList<(string Identifier, string Value)> DataElements()
    {
        // Only the header is tested; elements that do not split throw FormatException from
        // DataIdentifier.Split.
        if (Header != "06")
            throw new InvalidOperationException($"Only format 06 holds data identifiers; this is format {Header}.");
        return [.. Elements.Select(DataIdentifier.Split)];
    }

    /// <summary>The GS1 elements of a format 05 body.</summary>
    /// <exception cref="FormatException">The body does not parse as GS1 without FNC1.</exception>
    public Gs1ElementString ToGs1()
    {
        if (Header != "05")
            throw new InvalidOperationException($"Only format 05 holds GS1 Application Identifiers; this is format {Header}.");
        return Gs1ElementString.Parse(Data);
    }
}
