using System.Globalization;
using System.Text;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Forms;

/// <summary>Bounded read-only helpers shared by the form and widget model.</summary>
internal static class FormCos
{
    /// <summary>The maximum supported dictionary, page, field or widget ancestry depth.</summary>
    public const int MaxDepth = 64;
    /// <summary>
    /// Throwing on invalid bytes lets NameText fall back to the raw name instead of silently
    /// inserting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Finds an inheritable entry without assuming that a parent chain is valid.</summary>
    public static PdfObject? Inherited(PdfDictionary dictionary, PdfName key)
    {
        PdfDictionary? current = dictionary;
        // The depth cap stops a cyclic or overlong Parent chain from looping forever; an entry
        // more than 64 levels up reads as absent.
        for (int depth = 0; depth < MaxDepth && current is not null; depth++)
        {
            PdfObject? value = current.Get(key);
            if (value is not null) return value;
            current = current.GetDictionary(PdfName.Parent);
        }
        return null;
    }

    /// <summary>Decodes a PDF text string or a name as text.</summary>
    public static string? Text(PdfObject? value) => value?.Resolve() switch
    {
        PdfString text => text.ToText(),
        PdfName name => NameText(name),
        _ => null
    };

    /// <summary>Reinterprets a name's bytes as UTF-8 text when they are valid UTF-8, otherwise returns the name as is.</summary>
    public static string NameText(PdfName name)
    {
        string raw = name.ToString();
        // Latin-1 maps chars U+0000 to U+00FF one-to-one onto bytes, so the chars C3 A9 read again
        // as strict UTF-8 give 'é'.
        byte[] bytes = Encoding.Latin1.GetBytes(raw);
        try { return StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException) { return raw; }
    }

    /// <summary>Converts text into a UTF-8 PDF name for field naming.</summary>
    public static PdfName NameOf(string text) => PdfName.Of(Encoding.UTF8.GetBytes(text));

    /// <summary>Returns a Unicode scalar value without assuming one UTF-16 char is one scalar.</summary>
    public static int CodePointAt(ReadOnlySpan<char> text, int index)
        => CodePointLength(text, index) == 2 ? char.ConvertToUtf32(text[index], text[index + 1]) : text[index];

    /// <summary>Returns the count of UTF-16 units used by the scalar at <paramref name="index"/>.</summary>
    public static int CodePointLength(ReadOnlySpan<char> text, int index)
        => char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]) ? 2 : 1;

    /// <summary>Reads a finite integer or real number.</summary>
    public static bool TryNumber(PdfObject? value, out double number)
    {
        switch (value?.Resolve())
        {
            // Integers are taken as they are; only reals are checked, and a NaN or infinite real
            // falls to the default case.
            case PdfInteger integer:
                number = integer.Value;
                return true;
            case PdfReal real when double.IsFinite(real.Value):
                number = real.Value;
                return true;
            default:
                number = 0;
                return false;
        }
    }

    /// <summary>Returns a finite number or the supplied fallback.</summary>
    public static double Number(PdfObject? value, double fallback = 0)
        => TryNumber(value, out double number) ? number : fallback;

    /// <summary>Normalizes an exact four-number PDF rectangle.</summary>
    public static PdfRectangle? Rectangle(PdfObject? value)
    {
        // Any count other than four, or any non-number entry, gives null rather than a partial
        // rectangle.
        if (value?.Resolve() is not PdfArray array || array.Count != 4) return null;
        Span<double> values = stackalloc double[4];
        for (int index = 0; index < 4; index++)
            if (!TryNumber(array[index], out values[index])) return null;
        // Corners may come in either order, e.g. [100 50 0 0] becomes (0, 0, 100, 50).
        return new PdfRectangle(Math.Min(values[0], values[2]), Math.Min(values[1], values[3]),
            Math.Max(values[0], values[2]), Math.Max(values[1], values[3]));
    }

    /// <summary>Returns a valid matrix or the identity matrix.</summary>
    public static PdfMatrix Matrix(PdfObject? value)
    {
        // A malformed matrix degrades to identity instead of failing, so callers always get a
        // usable transform.
        if (value?.Resolve() is not PdfArray array || array.Count != 6) return PdfMatrix.Identity;
        Span<double> values = stackalloc double[6];
        for (int index = 0; index < 6; index++)
            if (!TryNumber(array[index], out values[index])) return PdfMatrix.Identity;
        return new PdfMatrix(values[0], values[1], values[2], values[3], values[4], values[5]);
    }

    /// <summary>Converts G, RGB or CMYK colour values; values are clamped to the device range.</summary>
    public static double[]? Color(PdfObject? value)
    {
        // The component count alone selects gray (1), RGB (3) or CMYK (4); an empty array or any
        // other count gives null.
        if (value?.Resolve() is not PdfArray array || array.Count is not (1 or 3 or 4)) return null;
        var values = new double[array.Count];
        for (int index = 0; index < values.Length; index++)
        {
            if (!TryNumber(array[index], out values[index])) return null;
            // Out-of-range components are clamped, not rejected, e.g. 1.5 becomes 1 and -0.2
            // becomes 0.
            values[index] = Math.Clamp(values[index], 0d, 1d);
        }
        return values;
    }

    /// <summary>Formats a finite content-stream number without scientific notation.</summary>
    public static string Format(double value)
    {
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value), value, "A content stream number must be finite.");
        // Four decimals at most, e.g. 1.23456 gives "1.2346", 2.5 gives "2.5" and 0.00001 gives
        // "0".
        double rounded = Math.Round(value, 4);
        // Rounding a tiny negative such as -0.00001 yields negative zero, which would print as
        // "-0"; comparing with zero turns it into 0.
        return (rounded == 0 ? 0 : rounded).ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>Removes the direct or indirect reference containing the specified resolved object.</summary>
    public static PdfObject? RemoveResolved(PdfArray array, PdfDictionary target)
    {
        for (int index = 0; index < array.Count; index++)
        {
            // Comparing resolved objects by identity matches both a direct dictionary and an
            // indirect reference to it; only the first match is removed.
            if (!ReferenceEquals(array[index].Resolve(), target)) continue;
            // The entry is returned as it was stored, so a caller gets the reference back when the
            // array held one.
            PdfObject removed = array[index];
            array.RemoveAt(index);
            return removed;
        }
        return null;
    }
}
