using System;
using System.Globalization;

namespace Garrarix.Pdf.Layout.Letters;

/// <summary>One of the letter's own registration marks – a fold line or a punch slot, by name.</summary>
public sealed record LetterMark
{
    /// <summary>Builds a mark, from a name and a distance from the page's top edge.</summary>
    /// <param name="kind">What kind of mark this is.</param>
    /// <param name="name">The mark's name – <c>"LEFT FOLD"</c>, its set's name for it.</param>
    /// <param name="top">Points, from the top edge.</param>
    /// <param name="source">Where the name came from.</param>
    public LetterMark(LetterMarkKind kind, string name, double top, string source)
    {
        // The name needs visible text, while the source may be empty but not null.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(source);
        // A cast integer can hold any value of the enum type, so only named kinds get through.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown mark kind.");
        }

        // IsFinite is what rejects NaN, since "top < 0" is false for NaN. Zero is allowed, so a
        // mark may sit on the top edge itself.
        if (!double.IsFinite(top) || top < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(top), top, "A mark position must be a finite number of points, zero or more.");
        }

        Kind = kind;
        Name = name;
        Top = top;
        Source = source;
    }

    /// <summary>What kind of mark it is – a fold line or a punch slot.</summary>
    public LetterMarkKind Kind { get; }

    /// <summary>The name the letter gave it.</summary>
    public string Name { get; }

    /// <summary>Its distance from the top edge, in points.</summary>
    public double Top { get; }

    /// <summary>Its distance from the top edge, in millimetres.</summary>
    public double TopMm => LetterZone.ToMm(Top);

    /// <summary>Where the name came from – the measure set, or the figures the reader was given.</summary>
    public string Source { get; }

    /// <summary>Builds a mark from a distance in millimetres, for a caller who measures in them.</summary>
    /// <param name="kind">What kind of mark this is.</param>
    /// <param name="name">The mark's name – <c>"LEFT FOLD"</c>, its set's name for it.</param>
    /// <param name="top">Millimetres, from the top edge.</param>
    /// <param name="source">Where the name came from.</param>
    /// <returns>The new mark.</returns>
    public static LetterMark FromMillimetres(
        LetterMarkKind kind, string name, double top, string source)
    {
        // The constructor checks the value after it has been converted to points.
        return new LetterMark(kind, name, Units.Mm(top), source);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // The invariant culture keeps the decimal point whatever the thread culture is. "0.##"
        // drops trailing zeros, so 105 prints as "105" and 87.5 as "87.5".
        return $"{Name}: {TopMm.ToString("0.##", CultureInfo.InvariantCulture)} mm from the top";
    }
}
