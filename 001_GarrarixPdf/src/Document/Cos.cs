using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

// Small, dependency-free reads of raw objects. Defends against malformed numeric
// entries and keeps the resource and structure code free of repeated resolution.
internal static class Cos
{
    /// <summary>
    /// Returns null unless the value is exactly four finite numbers. The corners are normalised, so
    /// [10 20 0 5] becomes (0, 5, 10, 20).
    /// </summary>
    public static PdfRectangle? Rectangle(PdfObject? value)
    {
        if (value?.Resolve() is not PdfArray array || array.Count != 4)
        {
            return null;
        }

        Span<double> number = stackalloc double[4];
        for (int i = 0; i < 4; i++)
        {
            if (!TryNumber(array.Get(i), out number[i]) || !double.IsFinite(number[i]))
            {
                return null;
            }
        }

        return new PdfRectangle(
            Math.Min(number[0], number[2]),
            Math.Min(number[1], number[3]),
            Math.Max(number[0], number[2]),
            Math.Max(number[1], number[3]));
    }

    /// <summary>
    /// Accepts only integers and reals. Any other value yields 0 and false.
    /// </summary>
    public static bool TryNumber(PdfObject? value, out double number)
    {
        if (value?.Resolve() is PdfInteger integer)
        {
            number = integer.Value;
            return true;
        }
        if (value?.Resolve() is PdfReal real)
        {
            number = real.Value;
            return true;
        }

        number = 0;
        return false;
    }

    /// <summary>
    /// Returns null for anything that is not a string, including a missing value.
    /// </summary>
    public static string? Text(PdfObject? value)
    {
        return value?.Resolve() is PdfString text ? text.ToText() : null;
    }

    // Inheritable attributes live further up the page tree. The bounded walk keeps
    // a self-parented dictionary from spinning forever, which malformed files do.
    public static PdfObject? Inherited(PdfDictionary dictionary, PdfName key)
    {
        PdfDictionary? current = dictionary;
        for (int depth = 0; depth < MaxParentDepth && current is not null; current = current.GetDictionary(PdfName.Parent), depth++)
        {
            PdfObject? value = current.Get(key);
            // An explicit null counts as absent, so the walk continues to the parent.
            if (value is not null and not PdfNull)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Dictionaries more than 64 levels up are never consulted.
    /// </summary>
    public const int MaxParentDepth = 64;

    public static bool IsType(PdfDictionary dictionary, PdfName type)
    {
        return type.Equals(dictionary.GetName(PdfName.Type));
    }
}
