using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// One node of the sample data a template expects, together with the <c>{placeholder}</c> that
/// draws it on the page. Shared by sample generation and data validation.
/// </summary>
public sealed class DataSchemaNode
{
    /// <summary>
    /// Ordinal, so field names that differ only in case are separate fields.
    /// </summary>
    private readonly Dictionary<string, DataSchemaNode> fields =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Set only on the node MarkList creates for what a list repeats.
    /// </summary>
    private bool isItem;
    /// <summary>
    /// True for every node below a list item, however deep, so StandIn can drop the loop's path.
    /// </summary>
    private bool inItem;

    internal DataSchemaNode(string name, string written)
    {
        Name = name;
        // The stored placeholder is the written form in braces; MarkValue may replace it, but only
        // once.
        Placeholder = "{" + written + "}";
    }

    /// <summary>The element's own name, e.g. <c>price</c>. The root's name is empty.</summary>
    public string Name { get; }

    /// <summary>The placeholder as written in the code, e.g. <c>{$product.price}</c>.</summary>
    public string Placeholder { get; private set; }

    /// <summary>
    /// The placeholder under its own name: a task inside the loop over <c>$product</c> places
    /// <c>$product.price</c>, but the data carries one product, so it is generated as
    /// <c>{product.price}</c>. Outside a loop the two are the same.
    /// </summary>
    public string StandIn =>
        inItem && Placeholder.Length > Name.Length + 2 && Name.Length > 0
            ? "{" + Name + "}"
            : Placeholder;

    /// <summary>What the engine expects the element to be.</summary>
    public DataFieldKind Kind =>
        Item is not null ? DataFieldKind.List
        : fields.Count > 0 ? DataFieldKind.Group
        : DataFieldKind.Value;

    /// <summary>Whether an expression shows the element itself, as opposed to looking inside it.</summary>
    public bool IsValue { get; private set; }

    /// <summary>Whether the code asks whether the element is there at all.</summary>
    public bool IsTested { get; private set; }

    /// <summary>The element the list repeats.</summary>
    public DataSchemaNode? Item { get; private set; }

    /// <summary>The fields under this one, in the order the code names them.</summary>
    public IReadOnlyDictionary<string, DataSchemaNode> Fields => fields;

    internal DataSchemaNode Field(string name, string written)
    {
        // A name already seen returns the first node, so its written form and marks stay.
        if (!fields.TryGetValue(name, out var field))
        {
            // Inside-a-loop passes from an item to its fields and on to theirs.
            field = new DataSchemaNode(name, written) { inItem = isItem || inItem };
            fields.Add(name, field);
        }
        return field;
    }

    internal void MarkList()
    {
        // Marking again keeps the same item and the fields already gathered under it.
        Item ??= new DataSchemaNode(Name, Name) { isItem = true };
    }

    internal void MarkTested() => IsTested = true;

    /// <summary>
    /// The first placeholder that shows an element wins: <c>$product</c> means the product even
    /// where a condition elsewhere names its fields, while <c>$user.name</c> only means the user's
    /// name.
    /// </summary>
    internal void MarkValue(string placeholder)
    {
        if (!IsValue)
            Placeholder = placeholder;
        IsValue = true;
    }
}

/// <summary>
/// The JSON the Data editor holds and the renderer reads. Comments and trailing commas are
/// allowed when it is read.
/// </summary>
public static class DataJson
{
    /// <summary>
    /// Format and Problem share these options, so text that Problem accepts also formats.
    /// </summary>
    public static JsonDocumentOptions ReadOptions { get; } = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    public static JsonWriterOptions WriteOptions { get; } = new()
    {
        Indented = true,
        // User values may legitimately contain quotes and angle brackets.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The same document re-indented. Comments are skipped when it is read, so they do not
    /// survive.
    /// </summary>
    public static string Format(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Invalid JSON throws JsonException here; Format leaves that to the caller.
        using var document = JsonDocument.Parse(json, ReadOptions);
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        // The writer is disposed, which flushes it, before the buffer is read below.
        using (var writer = new Utf8JsonWriter(buffer, WriteOptions))
            document.RootElement.WriteTo(writer);
        // The indented output uses the platform line ending, so this gives the same text on every
        // platform.
        return Normalize(Encoding.UTF8.GetString(buffer.WrittenSpan));
    }

    /// <summary>Where the JSON stops being valid, or <c>null</c> when it parses.</summary>
    public static string? Problem(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Blank text gets a hint instead of the parser's message.
        if (string.IsNullOrWhiteSpace(json))
            return "The data is empty. Type JSON, or select Sync with template.";
        try
        {
            using var _ = JsonDocument.Parse(json, ReadOptions);
            return null;
        }
        catch (JsonException e)
        {
            // LineNumber is zero-based, so 1 is added for display; when it is unknown no prefix is
            // added.
            var at = e.LineNumber is { } l ? "Line " + (l + 1).ToString(CultureInfo.InvariantCulture) + ": " : string.Empty;
            var message = e.Message;
            // The parser's own position suffix is cut, since the line is already given in front. A
            // marker at index 0 is ignored so the message is never emptied.
            var marker = message.IndexOf(" LineNumber", StringComparison.Ordinal);
            return at + (marker > 0 ? message[..marker].TrimEnd('.', ' ') + "." : message);
        }
    }

    /// <summary>Comments are worth offering to keep before they are replaced.</summary>
    public static bool HasComments(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // A quick check that skips tokenizing when neither marker appears. Markers inside strings
        // pass it, but only real comment tokens count below.
        if (!json.Contains("//", StringComparison.Ordinal)
            && !json.Contains("/*", StringComparison.Ordinal))
            return false;
        // Trailing commas are allowed as in ReadOptions, so they do not end the scan early.
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(json),
            new JsonReaderOptions { CommentHandling = JsonCommentHandling.Allow, AllowTrailingCommas = true });
        try
        {
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.Comment)
                    return true;
            }
        }
        // Half-typed JSON counts only the comments read before the error.
        catch (JsonException)
        {
        }
        return false;
    }

    /// <summary>
    /// Always appends one newline; the written JSON ends without one.
    /// </summary>
    internal static string Normalize(string json) => json.Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
}
