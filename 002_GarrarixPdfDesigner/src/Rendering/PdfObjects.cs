/*
 * Reads values out of parsed PDF dictionaries, arrays and streams, so rendering code can treat a
 * damaged entry like a missing one. Get, Item and Decode catch the exceptions IsReadFailure
 * accepts and return null. The typed accessors build on Get and also return null when the entry
 * has another type. Exceptions outside that list still propagate.
 */
using System.IO;
using System.Linq;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>Small helpers for reading objects out of the source reader.</summary>
internal static class PdfObjects
{
    public static PdfObject? Get(PdfDictionary? dictionary, string key)
    {
        if (dictionary is null)
        {
            return null;
        }
        try
        {
            // A missing key gives null; a found value has its indirect reference resolved.
            return dictionary.TryGetValue(PdfName.Of(key), out var found) ? found?.Resolve() : null;
        }
        catch (Exception exception) when (IsReadFailure(exception))
        {
            return null;
        }
    }

    public static PdfDictionary? Dictionary(PdfDictionary? dictionary, string key) =>
        Get(dictionary, key) switch { PdfDictionary d => d, PdfStream s => s.Dictionary, _ => null };

    public static PdfStream? Stream(PdfDictionary? dictionary, string key) => Get(dictionary, key) as PdfStream;

    public static PdfArray? Array(PdfDictionary? dictionary, string key) => Get(dictionary, key) as PdfArray;

    /// <summary>A name entry's text, or null when the entry is not a name.</summary>
    public static string? Name(PdfDictionary? dictionary, string key) =>
        Get(dictionary, key) is PdfName name ? NameText(name) : null;

    public static double? Number(PdfDictionary? dictionary, string key) => Number(Get(dictionary, key));

    /// <summary>
    /// Integers and reals both become double; any other type gives null.
    /// </summary>
    public static double? Number(PdfObject? value) => value?.Resolve() switch
    {
        PdfInteger integer => integer.Value,
        PdfReal real => real.Value,
        _ => null,
    };

    /// <summary>A <see cref="PdfName"/>'s text (the raw bytes are Latin-1).</summary>
    public static string NameText(PdfName name) => System.Text.Encoding.Latin1.GetString(name.Bytes);

    public static PdfObject? Item(PdfArray array, int index)
    {
        try
        {
            // An index at or past the end gives null rather than throwing.
            return index < array.Count ? array[index]?.Resolve() : null;
        }
        catch (Exception exception) when (IsReadFailure(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// Non-numeric entries become 0, so the result is as long as the array: [0 0 /x 10] gives {0,
    /// 0, 0, 10}.
    /// </summary>
    public static double[] Numbers(PdfArray? array) =>
        array is null
            ? System.Array.Empty<double>()
            : Enumerable.Range(0, array.Count).Select(index => Number(Item(array, index)) ?? 0).ToArray();

    /// <summary>
    /// A null stream, or one that fails to decode, gives null, and callers skip that content.
    /// </summary>
    public static byte[]? Decode(PdfStream? stream)
    {
        if (stream is null)
        {
            return null;
        }
        try
        {
            return stream.ReadDecoded().ToArray();
        }
        catch (Exception exception) when (IsReadFailure(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// A read failure from a damaged resource, as opposed to a genuine bug.
    /// </summary>
    public static bool IsReadFailure(Exception exception) =>
        exception is PdfParseException
            or InvalidDataException
            or InvalidCastException
            or InvalidOperationException
            or ArgumentException
            or IndexOutOfRangeException
            or OverflowException
            or NotSupportedException
            or IOException
            or FormatException;
}
