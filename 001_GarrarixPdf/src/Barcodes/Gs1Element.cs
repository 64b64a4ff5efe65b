namespace Garrarix.Pdf.Barcodes;

using System;
using System.Globalization;

/// <summary>
/// One element of a GS1 element string: an Application Identifier and its value. An element
/// is composed and validated on its own, outside of any element string, without the
/// qualifier associations which belong to the whole.
/// </summary>
/// <example><c>new Gs1Element("01", "09506000134352")</c>, which is the same as
/// <c>(01) 09506000134352</c>.</example>
public readonly record struct Gs1Element(string Ai, string Value)
{
    /// <summary>The Application Identifier's definition.</summary>
    public Gs1ApplicationIdentifier Identifier =>
        Gs1ApplicationIdentifier.Find(Ai) ?? throw new InvalidOperationException($"({Ai}) is not a GS1 Application Identifier.");

    /// <summary>The value as a number, its decimal places applied, or <c>null</c> for a value that is not a number.</summary>
    /// <example><c>(3103) 012345</c> as <c>12.345</c>.</example>
    public decimal? DecimalValue()
    {
        // Identifier throws InvalidOperationException for an AI with no definition.
        if (this.Identifier.DecimalPlaces is not { } places)
        {
            return null;
        }

        // An AI of more than one component carries the number after its first three
        // characters; otherwise the whole value is the number.
        var digits = this.Identifier.Components.Count > 1
            ? this.Value[3..] : this.Value;

        // NumberStyles.None takes digits only, so a sign, space or point throws FormatException.
        // For example, (3103) 012345 with 3 places gives 12345 / 1000 = 12.345.
        return decimal.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture) /
               (decimal)Math.Pow(10, places);
    }

    /// <summary>Serializes to <see cref="Gs1ElementString" />'s human readable form with only this element.</summary>
    public override string ToString() =>
        $"({this.Ai}){this.Value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("(", "\\(", StringComparison.Ordinal).Replace(")", "\\)", StringComparison.Ordinal)}";
}
