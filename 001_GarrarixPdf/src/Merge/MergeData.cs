using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// Reads records (one set of column values per record) from the data sources a
/// merge can use: a JSON array, JSON Lines, CSV, TSV, or an XLSX workbook.
/// </summary>
public static class MergeData
{
    /// <summary>
    /// These options are shared by the array and JSON Lines readers, so both accept trailing commas
    /// and comments.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Reads records from a JSON document whose root element is an array of
    /// objects, or from JSON Lines (one object per line).
    /// </summary>
    public static IEnumerable<MergeRecord> FromJson(string json)
    {
        // This wrapper is not an iterator, so a null argument throws at the call rather than at
        // the first enumeration.
        ArgumentNullException.ThrowIfNull(json);

        return FromJson(new StringReader(json));
    }

    /// <summary>
    /// Reads records from a stream containing a JSON document whose root
    /// element is an array of objects, or JSON Lines, using the shared parser.
    /// </summary>
    public static IEnumerable<MergeRecord> FromJson(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        return JsonItems.Read(stream, JsonOptions, 268435456);
    }

    /// <summary>
    /// Reads records from CSV text.
    /// </summary>
    public static IEnumerable<MergeRecord> FromCsv(string csv, MergeCsvOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(csv);

        return MergeCsv.Read(new StringReader(csv), options ?? MergeCsvOptions.Default);
    }

    /// <summary>
    /// Reads records from a stream containing CSV, decoded with the options'
    /// encoding.
    /// </summary>
    public static IEnumerable<MergeRecord> FromCsv(Stream stream, MergeCsvOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(stream);

        return ReadCsv(stream, options ?? MergeCsvOptions.Default);
    }

    /// <summary>
    /// Reads records from the first worksheet of an XLSX workbook stream,
    /// using the first row for column names.
    /// </summary>
    public static IEnumerable<MergeRecord> FromXlsx(Stream stream, MergeXlsxOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(stream);

        return XlsxRecordReader.Read(stream, options ?? MergeXlsxOptions.Default);
    }

    /// <summary>
    /// Makes a reusable enumerable of merge records from .NET objects.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The items are serialized with the typed source-generation context you
    /// pass — a <see cref="JsonSerializerContext"/>'s property, say.
    /// No reflection serializer is used, so the process stays AOT-compatible
    /// (and the context's attributes drive naming, ignoring, and converters
    /// exactly as they do everywhere else).
    /// </para>
    /// <para>
    /// Enumerating serializes lazily, one object per item as the merge pulls
    /// records, and re-serializes on every enumeration — the list you pass
    /// stays the caller's. Each object's JSON properties become the record's
    /// columns.
    /// </para>
    /// </remarks>
    public static IEnumerable<MergeRecord> FromObjects<T>(IEnumerable<T> items, JsonTypeInfo<T> typeInfo)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(typeInfo);

        // Arguments are validated eagerly here, and serialization is deferred to the iterator.
        return Serialized(items, typeInfo);
    }

    /// <summary>
    /// Makes a reusable enumerable of merge records from in-memory
    /// dictionaries — the natural shape for the output of a hand-written
    /// data layer that already produces name/value rows
    /// (<c>Dictionary&lt;string, object?&gt;</c>).
    /// </summary>
    public static IEnumerable<MergeRecord> FromDictionaries(
        IEnumerable<IEnumerable<KeyValuePair<string, object?>>> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Record numbers start at 1. Select is lazy and walks the items again on each enumeration.
        return items.Select((item, i) => new MergeRecord(item, i + 1));
    }

    /// <summary>
    /// Makes an asynchronous enumerable of merge records from an async
    /// enumerable of .NET objects, as <see cref="FromObjects{T}"/> does
    /// (typed source-generation context, no reflection, lazy serialization),
    /// consuming an async-only API page by page without any buffering.
    /// The cancellation token stops the pull.
    /// </summary>
    public static IAsyncEnumerable<MergeRecord> FromObjectsAsync<T>(
        IAsyncEnumerable<T> items,
        JsonTypeInfo<T> typeInfo,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(typeInfo);

        return Serialized(items, typeInfo, cancellationToken);
    }

    /// <summary>
    /// Reads records from a file, detecting the format from its extension:
    /// .json, .jsonl, .ndjson, .csv, .tsv, .txt or .xlsx.
    /// </summary>
    public static IEnumerable<MergeRecord> FromFile(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // The extension is uppercased, so matching ignores case. A path with no extension gives an
        // empty string and is rejected.
        var kind = Path.GetExtension(path).ToUpperInvariant();
        if (kind is not (".JSON" or ".XLSX" or ".JSONL" or ".NDJSON" or ".CSV" or ".TSV" or ".TXT"))
        {
            throw new NotSupportedException(
                $"'{path}' is not a .json, .jsonl, .csv, .tsv or .xlsx file.");
        }

        return FromFile(path, kind);
    }

    internal static MergeRecord Object(JsonElement item, int number)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(
                $"Item {number} of the JSON array is {item.ValueKind}, not an object.");
        }

        return MergeRecord.FromJson(item, number);
    }

    internal static IEnumerable<MergeRecord> FromJson(TextReader reader)
    {
        // Leading whitespace and a byte order mark are skipped before the format is chosen. A BOM
        // can survive as a U+FEFF character at the start of a string. Empty input reaches the JSON
        // Lines loop and yields no records.
        var firstChar = reader.Peek();
        while (firstChar >= 0 && (char.IsWhiteSpace((char)firstChar) || firstChar == '\uFEFF'))
        {
            reader.Read();
            firstChar = reader.Peek();
        }

        // The first significant character decides the format: '[' means one array, and anything
        // else means JSON Lines. The array form reads and parses the whole input at once, while
        // JSON Lines parses one line at a time.
        if (firstChar is '[')
        {
            // JSON: a root array where every element is an object.
            using var document = JsonDocument.Parse(reader.ReadToEnd(), JsonOptions);
            var number = 0;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                yield return Object(item, ++number);
            }

            yield break;
        }

        // JSON Lines: one object per line.
        var line = 0;
        string? text;
        var record = 0;
        while ((text = reader.ReadLine()) is not null)
        {
            line++;
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Each line is parsed on its own, so an object cannot span lines. Malformed text on a
            // line throws from the parse.
            using var document = JsonDocument.Parse(text, JsonOptions);
            ++record;
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException($"Line {line} of the JSON Lines data is not an object.");
            }

            yield return MergeRecord.FromJson(document.RootElement, record);
        }
    }

    private static IEnumerable<MergeRecord> ReadCsv(Stream stream, MergeCsvOptions options)
    {
        // The reader is opened inside the iterator so that it lives exactly as long as the
        // enumeration.
        using var reader = MergeCsv.Open(stream, options.Encoding);

        foreach (var record in MergeCsv.Read(reader, options))
        {
            yield return record;
        }
    }

    private static IEnumerable<MergeRecord> FromFile(string path, string kind)
    {
        // This is an iterator, so the file opens on the first MoveNext and closes when enumeration
        // ends or is disposed. Every enumeration reopens the file, and a missing file only
        // surfaces then.
        using var file = File.OpenRead(path);

        var source = kind switch
        {
            ".XLSX" => FromXlsx(file),
            ".CSV" or ".TXT" => FromCsv(file),
            ".TSV" => FromCsv(file, new MergeCsvOptions { Delimiter = '\t' }),
            _ => FromJson(file), // .json and .jsonl / .ndjson dispatch by content
        };

        foreach (var record in source)
        {
            yield return record;
        }
    }

    // One set of column values per element, serialized as the enumeration
    // pulls — the typed context keeps the program AOT-safe.
    private static IEnumerable<MergeRecord> Serialized<T>(IEnumerable<T> items, JsonTypeInfo<T> typeInfo)
    {
        var number = 0;
        foreach (var item in items)
        {
            var element = JsonSerializer.SerializeToElement(item, typeInfo);
            yield return MergeRecord.FromJson(element, ++number);
        }
    }

    // The async twin: the pull happens inside the async iterator, so the
    // source is enumerated page by page as merging consumes records —
    // nothing is buffered.
    private static async IAsyncEnumerable<MergeRecord> Serialized<T>(
        IAsyncEnumerable<T> items,
        JsonTypeInfo<T> typeInfo,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var number = 0;
        // The token is handed to the source's enumerator, and continuations are not forced back
        // onto the caller's context.
        await foreach (var item in items.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            var element = JsonSerializer.SerializeToElement(item, typeInfo);
            yield return MergeRecord.FromJson(element, ++number);
        }
    }
}
