namespace Garrarix.Pdf.Graphics;

using System.Buffers.Binary;
using Garrarix.Pdf.Objects;

/// <summary>Conversions from .NET values to the objects a <see cref="PdfDictionary"/> holds.</summary>
internal static class PdfValues
{
    /// <summary>The PDF number for a value.</summary>
    /// <remarks>
    /// Integral values are written as integers, fractional ones are rounded to at most
    /// five decimals. NaN, infinity and values beyond ±10^12 are rejected instead of
    /// producing a file a reader refuses.
    /// </remarks>
    public static PdfObject Number(double value)
    {
        if (!double.IsFinite(value) || Math.Abs(value) > 1e12)
        {
            throw new ArgumentOutOfRangeException(nameof(value), value,
                $"Numbers must be finite and within ±{1e12:0}.");
        }

        // 0.1234567 becomes 0.12346, and 2.0000001 becomes 2, which is then written as an integer.
        // Negative zero also becomes integer 0. The cast to long cannot overflow once values are
        // held within 10^12.
        double rounded = Math.Round(value, 5, MidpointRounding.AwayFromZero);
        return rounded == Math.Floor(rounded)
            ? PdfInteger.Of((long)rounded)
            : new PdfReal(rounded);
    }

    /// <summary>The <c>/Decode</c>, <c>/D</c>, <c>/Range</c> style arrays full of numbers.</summary>
    public static PdfArray Numbers(params ReadOnlySpan<double> values)
    {
        var array = new PdfArray();
        foreach (double value in values) array.Add(Number(value));
        return array;
    }

    /// <summary>An array of the PDF names for the given strings.</summary>
    public static PdfArray Names(IEnumerable<string> values)
    {
        var array = new PdfArray();
        foreach (string value in values) array.Add(PdfName.Of(value));
        return array;
    }

    /// <summary>
    /// The contents of a PDF name written from a managed string, which the object
    /// model stores one byte per character. Characters above 255 and the null
    /// character are rejected rather than written wrongly.
    /// </summary>
    public static string NameText(string value, string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(value, name);
        foreach (char character in value)
        {
            // Each character becomes one byte, so the null character and anything past U+00FF are
            // rejected.
            if (character is > (char)255 or '\0')
            {
                throw new ArgumentException(
                    $"A PDF name cannot hold U+{(int)character:X4}; use characters U+0001 to U+00FF.", name);
            }
        }
        return value;
    }

    /// <summary>Rejects NaN and infinities passed where a finite number is required.</summary>
    public static double Finite(double value, string name)
    {
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(name, value, "The value must be a finite number.");
        return value;
    }

    /// <summary>Range check, naming the offending parameter.</summary>
    public static double InRange(double value, double min, double max, string name)
    {
        // The test is negated so that NaN, which fails every comparison, is rejected too.
        if (!(value >= min && value <= max))
            throw new ArgumentOutOfRangeException(name, value, $"The value must lie between {min} and {max}.");
        return value;
    }
}
