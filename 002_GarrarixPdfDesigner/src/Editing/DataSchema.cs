using System.Text.Json;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The field tree inferred from a template's text: every field a <c>&lt;for&gt;</c>, <c>&lt;if&gt;</c> or <c>{path}</c> binding
/// reaches, merged along each path (a list's item record, a named template's parameters). It drafts a sample record of
/// stand-ins for the preview, adds missing fields to existing data, and tracks the data-only filter expressions in the text.
/// </summary>
public sealed class DataSchema
{
    public DataSchemaNode Root { get; }
    public bool IsEmpty => Root.Fields.Count == 0;

    // The data-only filter expressions per text key: (text index, length, node) as met by the walk.
    private readonly Dictionary<string, List<(int Index, int Length, DataSchemaNode Node)>> filters = new(StringComparer.Ordinal);

    private DataSchema(DataSchemaNode root) => Root = root;

    /// <summary>An empty schema: a root with no fields, the schema of no template.</summary>
    public DataSchema()
        : this(new DataSchemaNode(string.Empty, string.Empty))
    {
    }

    /// <summary>The schema of a template inferred from its root text and the further texts compiled with it.</summary>
    /// <param name="templateSource">The root template's text.</param>
    /// <param name="companions">Further template texts by key, whose named templates the root may use.</param>
    public static DataSchema FromTemplate(
        string templateSource, IReadOnlyDictionary<string, string>? companions = null)
    {
        ArgumentNullException.ThrowIfNull(templateSource);
        var schema = new DataSchema(new DataSchemaNode(string.Empty, string.Empty));

        // Every text parsed — the template, then each companion — with a leading byte-order mark stripped; one that does not parse is skipped.
        var texts = new List<(string Key, AxtElement Root)>();
        foreach (var (key, source) in new[] { new KeyValuePair<string, string>(string.Empty, templateSource) }.Concat(companions ?? new Dictionary<string, string>()))
        {
            try { if (AxtDocument.Parse(source.TrimStart('﻿')).Root is { } parsed) texts.Add((key, parsed)); }
            catch (FormatException) { }
        }

        // The named templates of all texts, first definition of a name wins, so a use in one text reaches a definition in another.
        var named = new Dictionary<string, (string Key, AxtElement Element)>(StringComparer.Ordinal);
        foreach (var (key, text) in texts)
            foreach (var candidate in Descendants(text).Where(candidate => candidate.LocalName == "define"))
            {
                var styleName = candidate.GetAttribute("name");
                if (styleName is { Length: > 0 }) named.TryAdd(styleName, (key, candidate));
            }

        // Every text walked with the named templates on hand, under its own key.
        foreach (var (key, text) in texts)
            new Walker(schema, named, key).Walk(text, new Dictionary<string, DataSchemaNode?>(StringComparer.Ordinal), 0);
        return schema;
    }

    /// <summary>
    /// The source of a text with every data-only filter expression blanked out with spaces (line breaks kept) where its node
    /// still stands in in the sample record, so line and column offsets stay as they are.
    /// </summary>
    /// <param name="key">The key of the text under which its filters were met in the walk.</param>
    /// <param name="text">The source the designer holds for the text.</param>
    /// <param name="stoodIn">The stand-in nodes used by the fill (<see cref="Fill(JsonElement?, out IReadOnlySet{string}, out IReadOnlySet{DataSchemaNode})"/>).</param>
    public string DesignSource(string key, string text, IReadOnlySet<DataSchemaNode> stoodIn)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(stoodIn);

        if (!filters.TryGetValue(key, out var marked) || stoodIn.Count == 0) return text;

        // The walked text had its byte-order mark stripped; the offsets are shifted past one here.
        var offset = text.Length > 0 && text[0] == '﻿' ? 1 : 0;
        char[]? buffer = null;
        foreach (var (index, length, node) in marked)
        {
            var at = index + offset;
            if (!stoodIn.Contains(node) || at + length > text.Length || text[at] != '|') continue;

            buffer ??= text.ToCharArray();
            for (var position = at; position < at + length; position++) if (buffer[position] is not ('\n' or '\r')) buffer[position] = ' ';
        }

        return buffer is null ? text : new string(buffer);
    }

    /// <summary>
    /// The <c>{path}</c> bindings of a text, each with whether it spans the whole text. A doubled <c>{</c> is skipped.
    /// </summary>
    public static IReadOnlyList<(string Path, bool WholeMatch)> Bindings(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var bindings = new List<(string Path, bool WholeMatch)>();
        var index = 0;
        while ((index = text.IndexOf('{', index)) >= 0)
        {
            if (index + 1 < text.Length && text[index + 1] == '{') { index += 2; continue; }
            var end = text.IndexOf('}', index + 1);
            if (end < 0) break;

            if (PathOf(text[(index + 1)..end]) is { } path) bindings.Add((path, index == 0 && end == text.Length - 1));
            index = end + 1;
        }

        return bindings;
    }

    /// <summary>
    /// The same bindings as <see cref="Bindings"/>, each with its filter's index and length in the text
    /// (<c>-1</c> and zero where there is none).
    /// </summary>
    private static IEnumerable<(string Path, int Index, int Length)> BindingsWithFilters(string text)
    {
        var index = 0;
        while ((index = text.IndexOf('{', index)) >= 0)
        {
            if (index + 1 < text.Length && text[index + 1] == '{') { index += 2; continue; }
            var end = text.IndexOf('}', index + 1);
            if (end < 0) yield break;

            var content = text[(index + 1)..end];
            if (PathOf(content) is { } path)
            {
                var filter = content.IndexOf('|', StringComparison.Ordinal);
                yield return filter >= 0 ? (path, index + 1 + filter, content.Length - filter) : (path, -1, 0);
            }

            index = end + 1;
        }
    }

    /// <summary>
    /// The field path of an expression, before any <c>|</c> filter — identifiers of letters, digits and <c>_</c> from a letter
    /// or <c>_</c> on, separated by <c>.</c> — or <c>null</c> where the expression is not of that shape.
    /// </summary>
    public static string? PathOf(string expression)
    {
        ArgumentNullException.ThrowIfNull(expression);

        var filter = expression.IndexOf('|', StringComparison.Ordinal);
        var predictor = (filter >= 0 ? expression[..filter] : expression).Trim();
        if (predictor.Length == 0 || !char.IsLetter(predictor[0]) && predictor[0] != '_') return null;

        foreach (var segment in predictor.Split('.'))
        {
            if (segment.Length == 0
                || (!char.IsLetter(segment[0]) && segment[0] != '_')
                || !segment.All(character => char.IsLetterOrDigit(character) || character == '_')) return null;
        }

        return predictor;
    }

    /// <summary>The sample record for the given data, with the stand-in texts it used.</summary>
    public JsonElement Fill(
        JsonElement? record, out IReadOnlySet<string> standIns) => Fill(record, out standIns, out _);

    /// <summary>
    /// The sample record for the given data: the data's own fields kept, and a stand-in written for every field the template
    /// reaches that the data lacks (every field where there is no data at all). Also gives the stand-in texts written and the
    /// nodes that stood in.
    /// </summary>
    public JsonElement Fill(
        JsonElement? record, out IReadOnlySet<string> standIns, out IReadOnlySet<DataSchemaNode> stoodIn)
    {
        var state = new FillState();

        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            JsonElement? existing = record is { ValueKind: not JsonValueKind.Undefined } value ? value : null;
            if (existing is { ValueKind: not JsonValueKind.Object } other) other.WriteTo(writer);
            else WriteObject(writer, Root, existing, noData: record is null, state);
        }

        standIns = state.Texts;
        stoodIn = state.Nodes;
        using var document = JsonDocument.Parse(buffer.ToArray());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// The data with every field the template reaches added where it is missing, none present overwritten: a list with one
    /// item, a group with its fields, a value with its placeholder, a test-only value as <c>true</c>.
    /// </summary>
    /// <param name="modelRoot">A root group of the schema under which the data lies when the data itself does not hold that name.</param>
    public string Sync(
        string json, out IReadOnlyList<string> added, string? modelRoot = null)
    {
        ArgumentNullException.ThrowIfNull(json);

        var addedPaths = new List<string>();
        JsonElement? root = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            using var document = JsonDocument.Parse(json, DataJson.ReadOptions);
            root = document.RootElement.Clone();
        }

        var schema = Root;
        var prefix = string.Empty;
        if (modelRoot is not null
            && Root.Fields.TryGetValue(modelRoot, out var modelGroup) && modelGroup.Kind == DataFieldKind.Group
            && root is { } model && !HasModel(model, modelRoot))
        {
            schema = modelGroup;
            prefix = modelRoot;
        }

        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, DataJson.WriteOptions))
        {
            switch (root)
            {
                case null or { ValueKind: JsonValueKind.Object } or { ValueKind: JsonValueKind.Null }:
                    SyncObject(writer, schema, root, prefix, addedPaths);
                    break;

                case { ValueKind: JsonValueKind.Array } array when array.GetArrayLength() == 0:
                    writer.WriteStartArray();
                    SyncObject(writer, schema, null, prefix, addedPaths);
                    writer.WriteEndArray();
                    break;

                case { ValueKind: JsonValueKind.Array } array:
                    writer.WriteStartArray();
                    var first = true;
                    foreach (var element in array.EnumerateArray())
                    {
                        SyncObject(writer, schema, element, prefix, first ? addedPaths : null);
                        first = false;
                    }

                    writer.WriteEndArray();
                    break;

                default:
                    root.Value.WriteTo(writer);
                    break;
            }
        }

        added = addedPaths;
        return DataJson.Normalize(System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
    }

    /// <summary>Whether the data holds the model root name; an empty array or a value of another kind counts as holding it.</summary>
    private static bool HasModel(JsonElement data, string modelRoot) => data.ValueKind switch
    {
        JsonValueKind.Object => data.TryGetProperty(modelRoot, out _),
        JsonValueKind.Array => data.GetArrayLength() == 0 || data[0] is { ValueKind: JsonValueKind.Object } first && first.TryGetProperty(modelRoot, out _),
        _ => true
    };

    /// <summary>Every field of the tree, in order: each name's full path, its node (the list's item field beneath the list's node, under the list's path).</summary>
    public IReadOnlyList<(string Path, DataSchemaNode Node)> Flatten()
    {
        var result = new List<(string, DataSchemaNode)>();
        void Go(DataSchemaNode node, string prefix)
        {
            foreach (var (name, child) in node.Fields)
            {
                var path = prefix.Length == 0 ? name : $"{prefix}.{name}";
                result.Add((path, child));
                Go(child.Item ?? child, path);
            }
        }

        Go(Root, string.Empty);
        return result;
    }

    private static void WriteObject(
        Utf8JsonWriter writer, DataSchemaNode node, JsonElement? existing, bool noData, FillState used)
    {
        writer.WriteStartObject();
        var written = new HashSet<string>(StringComparer.Ordinal);

        // The record's own fields first, in the order they stand.
        if (existing is { ValueKind: JsonValueKind.Object } object_)
            foreach (var property in object_.EnumerateObject())
                if (written.Add(property.Name))
                {
                    writer.WritePropertyName(property.Name);
                    if (node.Fields.TryGetValue(property.Name, out var child)) WriteNode(writer, child, property.Value, noData, used);
                    else property.Value.WriteTo(writer);
                }

        // Then the schema's missing fields: all of them without data, else those not only tested and not test-only values.
        foreach (var (name, child) in node.Fields)
            if (!written.Contains(name) && (noData || !child.IsTested && (child.Kind != DataFieldKind.Value || child.IsValue)))
            {
                writer.WritePropertyName(name);
                WriteNode(writer, child, null, noData, used);
            }

        writer.WriteEndObject();
    }

    private static void WriteNode(
        Utf8JsonWriter writer, DataSchemaNode node, JsonElement? existing, bool noData, FillState used)
    {
        // A value already there is kept: a list's items and a group's fields are filled in turn, anything else written as it is.
        if (existing is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } value)
        {
            // A string holding a bare binding counts as a stand-in text.
            bool Engine() => value.ValueKind == JsonValueKind.String
                && value.GetString() is { Length: > 2 } text && text[0] == '{' && text[^1] == '}'
                && PathOf(text[1..^1]) is not null;
            void WriteValue() { if (Engine()) used.Texts.Add(value.GetString()!); value.WriteTo(writer); }
            switch (node.Kind, value.ValueKind)
            {
                case (DataFieldKind.List, JsonValueKind.Array) when node.Item is { } item:
                    writer.WriteStartArray();
                    foreach (var element in value.EnumerateArray()) WriteNode(writer, item, element, noData, used);
                    writer.WriteEndArray();
                    return;

                case (DataFieldKind.Group, JsonValueKind.Object):
                    WriteObject(writer, node, value, noData, used);
                    return;

                default:
                    WriteValue();
                    return;
            }
        }

        switch (node.Kind)
        {
            case DataFieldKind.List:
                writer.WriteStartArray();
                if (node.Item is { } listItem) WriteNode(writer, listItem, null, noData, used);
                writer.WriteEndArray();
                return;

            case DataFieldKind.Group:
                WriteObject(writer, node, null, noData, used);
                return;

            case DataFieldKind.Value when node.IsValue:
            {
                used.Nodes.Add(node);
                used.Texts.Add(node.StandIn);
                writer.WriteStringValue(node.StandIn);
                return;
            }

            default:
                // A field that is only tested reads true, so its branch shows.
                writer.WriteBooleanValue(true);
                return;
        }
    }

    /// <summary>
    /// Writes an object: the data's own fields in the order they stand, then every field the schema reaches that the data
    /// lacks, recording its path as added.
    /// </summary>
    private static void SyncObject(
        Utf8JsonWriter writer, DataSchemaNode node, JsonElement? existing, string prefix, List<string>? added)
    {
        writer.WriteStartObject();
        var written = new HashSet<string>(StringComparer.Ordinal);

        // The record's own fields first, in the order they stand.
        if (existing is { ValueKind: JsonValueKind.Object } object_)
            foreach (var property in object_.EnumerateObject())
                if (written.Add(property.Name))
                {
                    writer.WritePropertyName(property.Name);
                    if (node.Fields.TryGetValue(property.Name, out var child)) SyncNode(writer, child, property.Value, Join(prefix, property.Name), added);
                    else property.Value.WriteTo(writer);
                }

        // Then every field the schema reaches but the record lacks.
        foreach (var (name, child) in node.Fields)
            if (!written.Contains(name))
            {
                writer.WritePropertyName(name);
                added?.Add(Join(prefix, name));
                SyncNode(writer, child, null, Join(prefix, name), null);
            }

        writer.WriteEndObject();
    }

    private static void SyncNode(
        Utf8JsonWriter writer, DataSchemaNode node, JsonElement? existing, string path, List<string>? added)
    {
        if (existing is { } value)
        {
            switch (node.Kind, value.ValueKind)
            {
                case (DataFieldKind.Group, JsonValueKind.Object):
                    SyncObject(writer, node, value, path, added);
                    return;

                case (DataFieldKind.List, JsonValueKind.Array) when node.Item is { Kind: DataFieldKind.Group } item:
                    // Every object element completed against the item's shape; only the first reports what it added.
                    writer.WriteStartArray();
                    var first = true;
                    foreach (var element in value.EnumerateArray())
                    {
                        if (element.ValueKind == JsonValueKind.Object) SyncObject(writer, item, element, path, first ? added : null);
                        else element.WriteTo(writer);

                        first = false;
                    }

                    writer.WriteEndArray();
                    return;

                default:
                    value.WriteTo(writer);
                    return;
            }
        }

        switch (node.Kind)
        {
            case DataFieldKind.List:
                writer.WriteStartArray();
                if (node.Item is { } item) SyncNode(writer, item, null, path, null);
                writer.WriteEndArray();
                return;

            case DataFieldKind.Group:
                SyncObject(writer, node, null, path, null);
                return;

            case DataFieldKind.Value when node.IsValue:
                writer.WriteStringValue(node.Placeholder);
                return;

            default:
                writer.WriteBooleanValue(true);
                return;
        }
    }

    private static string Join(string prefix, string name) =>
        prefix.Length == 0 ? name : $"{prefix}.{name}";

    private static IEnumerable<AxtElement> Descendants(AxtElement element)
    {
        foreach (var child in element.Elements())
        {
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }

    /// <summary>Names that never bind to data: literals and built-in page, date and loop values.</summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "true", "false", "null", "page", "pages", "pageNumber", "pageCount", "now", "today",
        "index", "loop", "first", "last", "doc", "section"
    };

    /// <summary>Built-in two-part paths that never bind to data.</summary>
    private static readonly HashSet<string> ReservedPaths = new(StringComparer.Ordinal) { "document.title", "document.created" };

    /// <summary>The stand-in texts and nodes a fill has used.</summary>
    private sealed class FillState
    {
        public HashSet<string> Texts { get; } = new(StringComparer.Ordinal);
        public HashSet<DataSchemaNode> Nodes { get; } = new(ReferenceEqualityComparer.Instance);
    }

    /// <summary>The walk over a template's markup, building the tree as it goes.</summary>
    private sealed class Walker
    {
        private const int MaxDepth = 64;

        private readonly DataSchema schema;
        private readonly Dictionary<string, (string Key, AxtElement Element)> defines;
        private readonly string key;

        public Walker(DataSchema schema, Dictionary<string, (string, AxtElement)> defines, string key)
        {
            this.schema = schema;
            this.defines = defines;
            this.key = key;
        }

        /// <summary>Walks one element against the names in scope — each bound to its node, or to none where it answers to no data.</summary>
        public void Walk(AxtElement element, Dictionary<string, DataSchemaNode?> scope, int depth)
        {
            if (depth > MaxDepth) return;

            switch (element.LocalName)
            {
                // A `<define>` is walked only through its uses, with the bindings they pass in.
                case "define":
                    return;

                case "for" or "merge" or "label-sheet" when ParseEach(element.GetAttribute("each")) is ({ } variable, { } source):
                {
                    var record = Resolve(source, scope);
                    var next = new Dictionary<string, DataSchemaNode?>(scope, StringComparer.Ordinal);
                    if (record is not null)
                    {
                        record.MarkList();
                        next[variable] = record.Item!;
                    }
                    else next[variable] = null;

                    WalkChildren(element, next, depth);
                    return;
                }

                case "if" when element.GetAttribute("test") is { } test:
                {
                    // A bare binding without a filter is marked as tested.
                    if (!test.Contains('|', StringComparison.Ordinal) && PathOf(test) is { } path && Resolve(path, scope) is { } node) node.MarkTested();
                    WalkChildren(element, scope, depth);
                    return;
                }
            }

            if (defines.TryGetValue(element.LocalName, out var template))
            {
                // A use of a named template walks its definition against the bindings the use passes in.
                WalkComponent(element, template, scope, depth);
                return;
            }

            // Any other element marks the bindings in its expression and template attributes and in its text, then walks its children.
            var definition = ElementCatalog.DefinitionOf(element, null);
            foreach (var attribute in element.Attributes)
            {
                if (!attribute.RawValue.Contains('{', StringComparison.Ordinal)
                    || definition?.Attributes.FirstOrDefault(candidate => candidate.Name == attribute.LocalName)
                        is not { Kind: TemplateAttributeKind.Expression or TemplateAttributeKind.Template }) continue;

                Mark(attribute.RawValue, attribute.ValueSpan.Start, scope);
            }

            foreach (var node in element.Nodes)
            {
                switch (node)
                {
                    case AxtText text:
                        Mark(text.RawText, text.Span.Start, scope);
                        break;

                    case AxtElement child:
                        Walk(child, scope, depth + 1);
                        break;
                }
            }
        }

        private void Mark(string raw, int offset, Dictionary<string, DataSchemaNode?> scope)
        {
            foreach (var (path, filterIndex, filterLength) in BindingsWithFilters(raw))
                if (Resolve(path, scope) is { } node)
                {
                    node.MarkValue("{" + path + "}");

                    // A filter is tracked under this text's key with its position and the node it applies to.
                    if (filterIndex < 0) continue;

                    if (!schema.filters.TryGetValue(key, out var marked)) schema.filters.Add(key, marked = []);
                    marked.Add((offset + filterIndex, filterLength, node));
                }
        }

        private void WalkChildren(AxtElement element, Dictionary<string, DataSchemaNode?> scope, int depth)
        {
            foreach (var child in element.Elements()) Walk(child, scope, depth + 1);
        }

        private void WalkComponent(AxtElement use, (string Key, AxtElement Element) define, Dictionary<string, DataSchemaNode?> scope, int depth)
        {
            var nested = new Dictionary<string, DataSchemaNode?>(StringComparer.Ordinal);
            foreach (var parameter in (define.Element.GetAttribute("params") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Only an attribute that is a single bare binding passes its node on; anything else binds to none.
                var binding = use.GetAttribute(parameter) is { } value && DataSchema.Bindings(value) is { Count: 1 } bindings ? bindings[0] : default;
                nested[parameter] = binding.WholeMatch ? Resolve(binding.Path, scope) : null;
            }

            // A definition in another text is walked under that text's key, so its filters are tracked there.
            var walker = define.Key == key ? this : new Walker(schema, defines, define.Key);
            foreach (var child in define.Element.Elements()) walker.Walk(child, nested, depth + 4);
        }

        /// <summary>
        /// Resolves a path: its head to the node in scope or, outside the scope, to a root field unless it is reserved; each
        /// further part to a field of the node before, as far as the nodes go.
        /// </summary>
        private DataSchemaNode? Resolve(string path, Dictionary<string, DataSchemaNode?> scope)
        {
            var parts = path.Split('.');
            DataSchemaNode? node;
            if (scope.TryGetValue(parts[0], out var record)) node = record;
            else
            {
                if (Reserved.Contains(parts[0]) || ReservedPaths.Contains(path)) return null;
                node = schema.Root.Field(parts[0], parts[0]);
            }

            for (var index = 1; index < parts.Length && node is not null; index++) node = node.Field(parts[index], string.Join('.', parts, 0, index + 1));
            return node;
        }

        /// <summary>A <c>&lt;for each="item in list"&gt;</c> split into its variable and source path; an index after a comma is dropped.</summary>
        private static (string Variable, string Source)? ParseEach(string? each)
        {
            if (each is null) return null;

            var at = each.IndexOf(" in ", StringComparison.Ordinal);
            if (at <= 0) return null;

            var variable = each[..at].Trim();
            if (variable.IndexOf(',', StringComparison.Ordinal) is >= 0 and var comma)
                variable = variable[..comma].Trim();

            return PathOf(each[(at + 4)..]) is { } source && PathOf(variable) == variable ? (variable, source) : null;
        }
    }
}
