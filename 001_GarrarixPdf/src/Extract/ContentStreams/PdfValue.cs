using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract.ContentStreams;

/// <summary>Read-only access to the values page dictionaries carry: numbers, geometry, and streams.</summary>
internal static class PdfValue
{
    /// <summary>
    /// Only integers and finite reals are read. Anything else yields the fallback, which defaults
    /// to 0.
    /// </summary>
    public static double Number(PdfObject? value, double fallback = 0) => value?.Resolve() switch
    {
        PdfInteger i => i.Value,
        PdfReal r when double.IsFinite(r.Value) => r.Value,

        // A missing or non-finite value falls back rather than throw, so the rest of the page still extracts.
        _ => fallback,
    };

    /// <summary>
    /// This accepts non-finite reals, which Number then reads as the fallback.
    /// </summary>
    public static bool IsNumber(PdfObject? value) => value?.Resolve() is PdfInteger or PdfReal;

    /// <summary>The dictionary itself, or a stream's dictionary, or null.</summary>
    public static PdfDictionary? Dictionary(PdfObject? value) => value?.Resolve() switch
    {
        PdfDictionary d => d,
        PdfStream s => s.Dictionary,
        _ => null,
    };

    public static string? Name(PdfObject? value) => value?.Resolve() is PdfName name ? name.ToString() : null;

    public static PdfMatrix? Matrix(PdfObject? value)
    {
        // Exactly six numeric entries are required, so a longer array is rejected rather than
        // truncated.
        if (value?.Resolve() is not PdfArray a || a.Count != 6)
        {
            return null;
        }

        for (int i = 0; i < 6; i++)
        {
            if (!IsNumber(a[i]))
            {
                return null;
            }
        }

        return new PdfMatrix(Number(a[0]), Number(a[1]), Number(a[2]), Number(a[3]), Number(a[4]), Number(a[5]));
    }

    public static PdfRectangle? Rectangle(PdfObject? value)
    {
        if (value?.Resolve() is not PdfArray a || a.Count != 4)
        {
            return null;
        }

        for (int i = 0; i < 4; i++)
        {
            if (!IsNumber(a[i]))
            {
                return null;
            }
        }

        // For example, [612 792 0 0] yields (0, 0, 612, 792).
        double x0 = Number(a[0]), y0 = Number(a[1]), x1 = Number(a[2]), y1 = Number(a[3]);

        // A rectangle may be written with its corners in any order.
        return new PdfRectangle(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
    }

    /// <summary>Decodes a stream, recovering to null on a filter failure rather than abandoning the page.</summary>
    public static byte[]? Decode(PdfStream stream, List<string> warnings)
    {
        // Only the exception types that IsRecoverable lists are caught; any other exception still
        // propagates to the caller.
        try
        {
            return stream.ReadDecoded();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            warnings.Add("A stream could not be decoded: " + ex.Message);
            return null;
        }
    }

    public static bool IsRecoverable(Exception ex) => ex is FormatException or InvalidDataException
        or NotSupportedException or EndOfStreamException;
}
