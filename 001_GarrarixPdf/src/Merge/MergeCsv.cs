using System.IO;
using System.Text;
using Garrarix.Pdf.Tools;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// Reads CSV data as merge records: the first row names the fields, every other row is a record.
/// </summary>
internal static class MergeCsv
{
    /// <summary>A reader of <paramref name="stream"/> in <paramref name="encoding"/>, or in the encoding its
    /// byte-order mark names (UTF-8 without one).</summary>
    public static TextReader Open(Stream stream, Encoding? encoding) =>
        new StreamReader(stream, encoding ?? Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);

    /// <summary>The records of the CSV text <paramref name="reader"/> holds, numbered from 1.</summary>
    public static IEnumerable<MergeRecord> Read(TextReader reader, MergeCsvOptions options)
    {
        var rows = PdfCsv.Parse(reader.ReadToEnd(), options.Delimiter);
        if (rows.Count == 0)
            yield break;
        var header = rows[0];
        for (var i = 1; i < rows.Count; i++)
        {
            var row = rows[i];
            var fields = new List<KeyValuePair<string, object?>>(header.Length);
            // A short row leaves its last fields empty; a cell past the header has no name and is left out.
            for (var column = 0; column < header.Length; column++)
                fields.Add(new(header[column], column < row.Length ? row[column] : string.Empty));
            yield return new MergeRecord(fields, i);
        }
    }
}
