using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// GS1-128: Code 128 carrying a GS1 element string.
/// </summary>
/// <remarks>
/// <para>
/// The element string is written with the group separator between variable-length elements. It
/// is then built as a Code 128 symbol that starts with FNC1.
/// </para>
/// <para>
/// <see cref="Of(Gs1ElementString)"/> rejects an element string over
/// <see cref="MaxDataCharacters"/> data characters.
/// <see cref="Split(Gs1ElementString, IReadOnlyCollection{string}, int)"/> lifts that limit. It
/// breaks the data into several symbols at element boundaries.
/// </para>
/// </remarks>
/// <example>
/// <code language="csharp">
/// Gs1ElementString data = Gs1ElementString.Parse("(01)09506000134379(10)ABC123");
/// LinearBarcode symbol = Gs1128.Of(data);
///
/// IReadOnlyList&lt;LinearBarcode&gt; symbols = Gs1128.Split(data, 20);
/// </code>
/// </example>
/// <seealso cref="Gs1ElementString"/>
internal static class Gs1128
{
    /// <summary>The most data characters one symbol holds.</summary>
    public const int MaxDataCharacters = 48;

    /// <summary>
    /// Encodes <paramref name="data"/> in one GS1-128 symbol.
    /// </summary>
    /// <exception cref="Gs1Exception">
    /// The element string is over <see cref="MaxDataCharacters"/> data characters. Split
    /// it with <see cref="Split(Gs1ElementString, int)"/> and hand the symbols out one
    /// after another.
    /// </exception>
    public static LinearBarcode Of(Gs1ElementString data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // U+001D is the ASCII group separator. The count includes the separators, so they take
        // from the 48 as well.
        string encoded = data.ToEncoded('\u001D');
        if (encoded.Length > MaxDataCharacters)
        {
            throw new Gs1Exception(null,
                $"The element string takes {encoded.Length} data characters; a GS1-128 symbol holds {MaxDataCharacters}. Split it over several symbols with Gs1128.Split.");
        }

        return Encode(data);
    }

    /// <summary>
    /// Parses a human-readable i.e. bracketed element string and encodes it.
    /// </summary>
    public static LinearBarcode Of(string humanReadable) => Of(Gs1ElementString.Parse(humanReadable));

    /// <summary>
    /// Breaks <paramref name="data"/> into GS1-128 symbols, each holding no more than
    /// <paramref name="maxDataCharacters"/> data characters.
    /// </summary>
    /// <remarks>
    /// The elements are taken in order. A new symbol starts when adding the next element would
    /// take the current one over the limit, so no value is ever cut. An element that alone
    /// takes more than the limit throws a <see cref="Gs1Exception"/>.
    /// </remarks>
    public static IReadOnlyList<LinearBarcode> Split(Gs1ElementString data, int maxDataCharacters = MaxDataCharacters)
        => Split(data, [], maxDataCharacters);

    /// <summary>
    /// The same split, with every element whose application identifier is in
    /// <paramref name="leaveOut"/> left out of the symbols entirely.
    /// </summary>
    public static IReadOnlyList<LinearBarcode> Split(Gs1ElementString data, IReadOnlyCollection<string> leaveOut, int maxDataCharacters = MaxDataCharacters)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(leaveOut);
        // The limit must lie between 1 and MaxDataCharacters, so Split never makes a symbol larger
        // than Of allows.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDataCharacters, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxDataCharacters, MaxDataCharacters);

        List<LinearBarcode> symbols = [];
        List<Gs1Element> current = [];

        // Elements are taken in Ordered() order, after dropping any whose application identifier
        // is in leaveOut.
        foreach (Gs1Element element in data.Ordered().Where(e => !leaveOut.Contains(e.Ai)))
        {
            // This counts the AI and value with no separator. An element over the limit fits in no
            // symbol, so it throws.
            if (element.Ai.Length + element.Value.Length > maxDataCharacters)
            {
                throw new Gs1Exception(element.Ai,
                    $"The element {element} alone takes more than {maxDataCharacters} data characters.");
            }

            current.Add(element);
            // The whole group is encoded again each time, so separators are counted as they would
            // be written. For example, (01) with 14 digits takes 16 characters and (10)ABC123
            // takes 8, so at a limit of 20 they end up in separate symbols.
            if (Gs1ElementString.Encode(current, '\u001D').Length > maxDataCharacters)
            {
                // The element that overflowed is removed, the group is closed as a symbol, and
                // that element opens the next group.
                current.RemoveAt(current.Count - 1);
                symbols.Add(Encode(Gs1ElementString.Part(current)));
                current = [element];
            }
        }

        // Empty data, or data whose elements are all left out, yields an empty list with no
        // symbol.
        if (current.Count > 0)
        {
            symbols.Add(Encode(Gs1ElementString.Part(current)));
        }

        return symbols;
    }

    /// <summary>
    /// The length limits are checked by the callers, and this method only encodes.
    /// </summary>
    private static LinearBarcode Encode(Gs1ElementString data)
    {
        return Code128.Build(
            Code128.Values(data.ToEncoded('\u001D'), true),
            data.Interpretation,
            "GS1-128",
            BarcodeDimensions.Gs1Logistics);
    }
}
