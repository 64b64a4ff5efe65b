using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Finds, for the JSON form of a template, the place in that text a problem found in the
/// rebuilt XML belongs to, so a report points at the source the person wrote.
/// <para>
/// While the XML is rebuilt, each element, attribute and text item marks where it begins in the
/// rebuilt text, with its path in the JSON. A position in the XML is mapped to the nearest mark
/// at or before it, and that mark's path to where its token begins in the JSON. Where there is
/// no mark or the path is not found in the JSON, the position is returned unchanged.
/// </para>
/// </summary>
internal sealed class TemplateJsonMap
{
    private readonly string _json;
    private Dictionary<string, int>? _offsets;        // a token's path: its UTF-8 index
    private byte[] _bytes = [];
    private int[] _jsonLines = [0];                   // the byte index of each line's start
    private int[] _xmlLines = [0];                    // the rebuilt text's line starts, in characters
    private readonly List<(int Offset, string Path)> _marks = [];

    private TemplateJsonMap(string json) => _json = json;

    /// <summary>Creates the map for the JSON form of a template.</summary>
    /// <param name="json">The JSON form of the template.</param>
    /// <returns>The map.</returns>
    public static TemplateJsonMap Read(string json) => new(json);

    /// <summary>Records where an element begins in the rebuilt XML text.</summary>
    public void Mark(int xmlOffset, string path) => _marks.Add((xmlOffset, path));

    /// <summary>Sets the rebuilt XML text, fixing the positions of its lines.</summary>
    public void SetXml(string xml)
    {
        var starts = new List<int> { 0 };
        for (var index = 0; index < xml.Length; index++)
        {
            if (xml[index] == '\n') starts.Add(index + 1);
        }
        // Line starts are counted in UTF-16 characters, the unit of the columns ToJson receives.
        _xmlLines = starts.ToArray();
    }

    /// <summary>The position in the JSON text of a position in the rebuilt XML text.</summary>
    /// <param name="line">The 1-based line over the XML.</param>
    /// <param name="column">The 1-based UTF-16 column on that line of the XML.</param>
    /// <returns>The 1-based line and column over the JSON; unchanged where there is no element to stand for it.</returns>
    public (int Line, int Column) ToJson(int line, int column)
    {
        if (line < 1 || line > _xmlLines.Length || _marks.Count == 0) return (line, column);
        // A column below 1 is taken as the start of the line.
        var offset = _xmlLines[line - 1] + Math.Max(0, column - 1);
        // The mark at or before the offset, the last written there.
        int low = 0, high = _marks.Count - 1, found = -1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            // On equal offsets the search keeps going right, so the last mark written at an offset
            // wins, such as the element after an empty text item.
            if (_marks[mid].Offset <= offset) { found = mid; low = mid + 1; }
            else high = mid - 1;
        }
        if (found < 0 || !Offsets().TryGetValue(_marks[found].Path, out var at)) return (line, column);
        return Position(at);
    }

    /// <summary>Where every property and value of the source begins, by path.</summary>
    private Dictionary<string, int> Offsets()
    {
        // The offsets are read once, on the first lookup, and kept.
        if (_offsets is not null) return _offsets;
        _bytes = Encoding.UTF8.GetBytes(_json);
        var starts = new List<int> { 0 };
        for (var index = 0; index < _bytes.Length; index++)
        {
            if (_bytes[index] == '\n') starts.Add(index + 1);
        }
        _jsonLines = starts.ToArray();

        var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
        // These are the same options as the parse in TemplateJson.ToAxt, so the text that built
        // the XML is walked the same way.
        var reader = new Utf8JsonReader(_bytes, new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 256 });
        var stack = new Stack<(string Path, bool Array, int Count)>();
        string? property = null;
        string ValuePath(long start)
        {
            if (stack.Count == 0) return "$";
            var parent = stack.Pop();
            // A value inside an object takes its property's path, already recorded at the name. An
            // array item gets "[n]" and its own offset at the value's first character.
            if (!parent.Array)
            {
                stack.Push(parent);
                var key = property ?? parent.Path;
                property = null;
                return key;
            }
            stack.Push((parent.Path, parent.Array, parent.Count + 1));
            var path = $"{parent.Path}[{parent.Count}]";
            // Where a path repeats, TryAdd keeps the first occurrence.
            offsets.TryAdd(path, (int)start);
            return path;
        }
        try
        {
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.PropertyName:
                        property = stack.Peek().Path + "." + reader.GetString();
                        offsets.TryAdd(property, (int)reader.TokenStartIndex);
                        break;
                    case JsonTokenType.StartObject:
                    case JsonTokenType.StartArray:
                        stack.Push((ValuePath(reader.TokenStartIndex), reader.TokenType == JsonTokenType.StartArray, 0));
                        break;
                    case JsonTokenType.EndObject:
                    case JsonTokenType.EndArray:
                        stack.Pop();
                        break;
                    default:
                        offsets.TryAdd(ValuePath(reader.TokenStartIndex), (int)reader.TokenStartIndex);
                        break;
                }
            }
        }
        catch (JsonException) { /* a source that does not parse keeps the offsets read so far */ }
        return _offsets = offsets;
    }

    private (int Line, int Column) Position(int offset)
    {
        var line = Array.BinarySearch(_jsonLines, offset);
        line = line >= 0 ? line : ~line - 1;
        var start = _jsonLines[line];
        var column = 1;
        // Columns count characters, not UTF-16 units: a character outside the BMP is one column
        // here.
        for (var at = start; at < offset; at++)
        {
            if ((_bytes[at] & 0xC0) != 0x80) column++;   // the first byte of a character
        }
        return (line + 1, column);
    }
}
