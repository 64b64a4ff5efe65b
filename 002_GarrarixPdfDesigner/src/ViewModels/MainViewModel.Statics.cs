using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{

    /// <summary>The version of this application.</summary>
    public static readonly string DesignerVersion = ReadVersion(typeof(MainViewModel).Assembly);

    /// <summary>The build of this application.</summary>
    public static readonly string DesignerBuild = ReadBuild(typeof(MainViewModel).Assembly);

    /// <summary>The address the Help tab links to for the full guide.</summary>
    public static readonly Uri DocumentationUri = new(DocumentationUrl);

    /// <summary>How long two set-gap commands may follow one another and still count as one step in the undo history.</summary>
    private static readonly TimeSpan NudgeMergeWindow = TimeSpan.FromSeconds(1);

    /// <summary>The choices the Theme menu offers, System first.</summary>
    public static readonly IReadOnlyList<ThemeChoice> ThemeChoices =
        [ThemeChoice.System, ThemeChoice.Light, ThemeChoice.Dark];

    /// <summary>The text colours the Home tab offers: automatic, then the swatches.</summary>
    public static readonly IReadOnlyList<ColorChoice> TextColors =
    [
        new(AutomaticChoice, string.Empty),
        new("Black", "#000000"),
        new("Dark grey", "#4b5563"),
        new("Grey", "#9ca3af"),
        new("Dark blue", "#1f3a5f"),
        new("Blue", "#2563eb"),
        new("Teal", "#0f766e"),
        new("Green", "#1e7b34"),
        new("Orange", "#c2410c"),
        new("Red", "#b42318"),
        new("Purple", "#6d28d9")
    ];

    /// <summary>The features that need a licence, as menu items.</summary>
    public static readonly IReadOnlyList<LicensedOption> LicensedOptions =
    [
        new(
            "Export e-invoice (ZUGFeRD, Factur-X, XRechnung)…",
            "Export e-_invoice (ZUGFeRD, Factur-X, XRechnung)…",
            LicensedFeature.EInvoicing,
            "einvoice zugferd facturx xrechnung peppol",
            "The Designer does not write e-invoices yet."),
        new(
            "Sign with a signature workflow…",
            "Si_gn with a signature workflow…",
            LicensedFeature.SignatureWorkflows,
            "signing signature certify sign",
            "The Designer does not run signature workflows yet.")
    ];

    /// <summary>The elements the quick insert offers, each with the words a search finds it by.</summary>
    public static readonly IReadOnlyList<(string Element, string Keywords)> QuickInsertElements =
    [
        ("h1", "heading title"),
        ("h2", "heading subtitle"),
        ("h3", "heading"),
        ("text", "paragraph body"),
        ("list", "bullet items"),
        ("table", "grid rows columns"),
        ("image", "picture photo logo"),
        ("page-break", "new page"),
        ("toc", "contents chapters")
    ];

    /// <summary>The ways a page block can be placed, with the icon and the hint of each.</summary>
    public static readonly IReadOnlyList<(PositionMode Mode, string Label, string Description, string Icon)> PositionChoices =
    [
        (PositionMode.InLine, "In line with text",
            "The block stands in the flow of the text.", "IconPositionInLine"),
        (PositionMode.FloatLeft, "Float left",
            "The block sits at the left edge; the text wraps around it.", "IconWrapSquare"),
        (PositionMode.FloatRight, "Float right",
            "The block sits at the right edge; the text wraps around it.", "IconFloatRight"),
        (PositionMode.Fixed, "Fixed on page",
            "The block sits at an x and y on the page, in front of the text.", "IconPosition")
    ];

    /// <summary>The ways the text flows around a placed block, with the icon and the hint of each.</summary>
    public static readonly IReadOnlyList<(TextWrapMode Mode, string Label, string Description, string Icon)> TextWrapChoices =
    [
        (TextWrapMode.Square, "Square",
            "The text wraps around the box of the block.", "IconWrapSquare"),
        (TextWrapMode.Tight, "Tight",
            "The text wraps along the ellipse inside the box.", "IconWrapTight"),
        (TextWrapMode.BothSides, "Both sides",
            "The block sits in the middle of the column, with text on both sides.", "IconWrapBothSides"),
        (TextWrapMode.InFront, "In front of text",
            "The block is fixed on the page and lies over the text.", "IconWrapInFront")
    ];

    /// <summary>The page margins the Layout tab offers, as CSS shorthand values for the root section's padding.</summary>
    public static readonly IReadOnlyList<MarginChoice> MarginChoices =
        [
            new("Narrow", "12.7mm", "12.7 mm on every side"),
            new("Normal", "20mm", "20 mm on every side"),
            new("Moderate", "25mm 19mm", "25 mm top and bottom, 19 mm left and right"),
            new("Wide", "25mm 40mm", "25 mm top and bottom, 40 mm left and right")
        ];

    /// <summary>The four ways a block's text lines up, with the key hint of each command.</summary>
    public static readonly IReadOnlyList<(string Label, string Key, string Value)> TextAlignments =
        [
            ("Align left", "Ctrl+L", "left"),
            ("Centre", "Ctrl+E", "center"),
            ("Align right", "Ctrl+Alt+R", "right"),
            ("Justify", "Ctrl+J", "justify")
        ];

    /// <summary>The align commands the Layout tab offers: label, key hint, icon, edge.</summary>
    public static readonly IReadOnlyList<(string Label, string Key, string Icon, AlignEdge Edge)> AlignCommands =
    [
        ("Align left", "Alt+A", "IconAlignLeft", AlignEdge.Left),
        ("Align centre", "Alt+H", "IconAlignCenter", AlignEdge.Center),
        ("Align right", "Alt+D", "IconAlignRight", AlignEdge.Right),
        ("Align top", "Alt+W", "IconAlignTop", AlignEdge.Top),
        ("Align middle", "Alt+V", "IconAlignMiddle", AlignEdge.Middle),
        ("Align bottom", "Alt+S", "IconAlignBottom", AlignEdge.Bottom)
    ];

    /// <summary>The lines presets the Table tab offers, as section settings.</summary>
    public static readonly IReadOnlyList<TableLinesChoice> TableLinesChoices =
    [
        new("All lines", "all"),
        new("Lines between rows", "rows"),
        new("Header and rows", "head rows"),
        new("Outer frame", "outer"),
        new("No lines", "none")
    ];

    /// <summary>The line rules the draw-lines mode offers: value and the label of its option.</summary>
    public static readonly IReadOnlyList<(string Part, string Label)> TableLineParts =
    [
        ("outer", "Outer frame"),
        ("head", "Line under the header"),
        ("rows", "Lines between rows"),
        ("columns", "Lines between columns")
    ];

    /// <summary>The column width presets the Table tab offers.</summary>
    public static readonly IReadOnlyList<(string Preset, string Label)> ColumnWidthPresets =
    [
        ("even", "Even columns"),
        ("first-wide", "First column wide"),
        ("content", "Widths from the content")
    ];

    /// <summary>The shading swatches the Table tab offers.</summary>
    public static readonly IReadOnlyList<ShadingChoice> ShadingChoices =
    [
        new("No shading", string.Empty),
        new("Light grey", "#f1f4f8"),
        new("Blue grey", "#e8edf3"),
        new("Light blue", "#e3efff"),
        new("Light green", "#e6f4ea"),
        new("Light yellow", "#fff7d6")
    ];

    /// <summary>The key that closes a tab, named for the menu and the tip.</summary>
    public static readonly string CloseTabKey =
        OperatingSystem.IsBrowser() ? "Alt+Shift+W" : "Ctrl+W";

    /// <summary>The key that moves to the tab after the one showing, named for the menu and the command.</summary>
    public static readonly string NextTabKey =
        OperatingSystem.IsBrowser() ? "Alt+PageDown" : "Ctrl+Tab";

    /// <summary>The key that moves to the tab before the one showing, named for the menu and the command.</summary>
    public static readonly string PreviousTabKey =
        OperatingSystem.IsBrowser() ? "Alt+PageUp" : "Ctrl+Shift+Tab";

    /// <summary>The tip of a tab's close box, with its key.</summary>
    public static readonly string CloseTabTip = $"Close ({CloseTabKey})";

    /// <summary>The tip of the close box above the ribbon, which closes the template.</summary>
    public static readonly string CloseTemplateTip = $"Close the template ({CloseTabKey})";

    /// <summary>Whether two field trees show the same nodes, down to every child.</summary>
    internal static bool SameFieldTree(IReadOnlyList<FieldTreeNode> a, IReadOnlyList<FieldTreeNode> b)
        => a.Count == b.Count
            && a.Zip(b).All(p => p.First.Name == p.Second.Name
                && p.First.Path == p.Second.Path
                && p.First.Detail == p.Second.Detail
                && p.First.Kind == p.Second.Kind
                && p.First.CanInsert == p.Second.CanInsert
                && SameFieldTree(p.First.Children, p.Second.Children));

    /// <summary>Adds the fields of a schema node to a tree, with the sample value of each field the data has.</summary>
    private static void AddSchemaFields(
        IList<FieldTreeNode> into,
        DataSchemaNode node,
        string prefix,
        bool insertable,
        IReadOnlyDictionary<string, DataField> samples)
    {
        // The tree keeps the order in which node.Fields yields its entries.
        foreach (var (name, child) in node.Fields)
        {
            // The top level has an empty prefix, so "customer" is followed by "customer.name",
            // with no leading dot.
            var path = prefix.Length == 0 ? name : prefix + "." + name;
            // A value shows its sample only when the samples hold exactly this path, "[]"
            // included; otherwise it shows the plain hint.
            var item = child.Kind switch
            {
                DataFieldKind.Group => new FieldTreeNode(name, path, "A group of fields", DataFieldKind.Group)
                    { CanInsert = insertable },
                DataFieldKind.List => new FieldTreeNode(name, path,
                    "A list: a repeat shows its item once for each entry. Its fields go into the repeat.", DataFieldKind.List)
                    { CanInsert = insertable },
                _ => new FieldTreeNode(name, path,
                    samples.TryGetValue(path, out var sample) ? "Sample: " + sample.Sample : "A field of the template",
                    DataFieldKind.Value) { CanInsert = insertable }
            };
            into.Add(item);

            // A list's item fields go under the list with "[]" added to the path (e.g.
            // "lines[].price"), and insertable is passed as false. That false carries down through
            // nested groups, so no field under a list can be inserted straight from the tree.
            if (child.Kind == DataFieldKind.List && child.Item is { } entry)
            {
                AddSchemaFields(item.Children, entry, path + "[]", false, samples);
                // A list with no item schema gets a node but no children.
                continue;
            }

            if (child.Kind == DataFieldKind.Group)
            {
                // A group keeps its parent's insertable flag, so a group inside a list item stays
                // not insertable.
                AddSchemaFields(item.Children, child, path, insertable, samples);
            }
        }
    }

    /// <summary>Adds a field of the sample data to a tree, with a group for each part of its dotted path.</summary>
    internal static void AddDataField(List<FieldTreeNode> top, string path, DataField field)
    {
        // Held as IList so it can point at the top list first and then at a node's Children.
        IList<FieldTreeNode> level = top;
        var parts = path.Split('.');
        var sofar = string.Empty;
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            // sofar is the path up to this part, e.g. "order.customer" for the group "customer".
            sofar = sofar.Length == 0 ? part : sofar + "." + part;
            // An existing node of the same name is reused, so fields that share a prefix share
            // their groups: "order.id" and "order.date" both land under one "order".
            var node = level.FirstOrDefault(n => n.Name == part);
            if (node is null)
            {
                // Every part but the last becomes a group, e.g. "order.customer.name" makes groups
                // "order" and "customer" and a value "name".
                if (i < parts.Length - 1)
                {
                    node = new FieldTreeNode(part, sofar, "A group of fields", DataFieldKind.Group) { CanInsert = true };
                }
                else if (field.IsList)
                {
                    // A list from the sample data starts with no children.
                    node = new FieldTreeNode(part, sofar,
                        "A list of the sample data: a repeat shows its item once for each entry.", DataFieldKind.List)
                        { CanInsert = true };
                }
                else
                {
                    node = new FieldTreeNode(part, sofar, "Sample: " + field.Sample, DataFieldKind.Value) { CanInsert = true };
                }

                level.Add(node);
            }
            else if (node.Kind != DataFieldKind.Group)
            {
                // A value or list node cannot hold children. When one sits where a group is
                // needed, or already holds the last part, the field is dropped and the tree is
                // left unchanged. For example, "a" as a value followed by "a.b" adds nothing, and
                // a repeated path adds no second node.
                return;
            }

            level = node.Children;
        }
    }

    /// <summary>The edit under another label for the undo history; nothing when there is no edit.</summary>
    internal static EditResult? Relabel(EditResult? result, string label)
        => result is null ? null : result with { Label = label };

    /// <summary>Collects the fields of a JSON value by their dotted paths, up to the most fields and five levels deep.</summary>
    private static void CollectDataFields(JsonElement value, string path, int depth, List<DataField> fields)
    {
        // The limit is checked before anything is added, and a call adds at most one field, so the
        // list never grows past MaxDataFields. Once the limit is hit, the remaining calls return
        // at once. Values deeper than level five are skipped, together with everything under them.
        if (fields.Count >= MaxDataFields || depth > 5)
        {
            return;
        }

        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                {
                    // A property whose name fails IsFieldName is skipped along with everything
                    // beneath it, so no path ever holds such a part.
                    if (IsFieldName(property.Name))
                    {
                        CollectDataFields(property.Value,
                            path.Length == 0 ? property.Name : path + "." + property.Name, depth + 1, fields);
                    }
                }

                break;
            case JsonValueKind.Array:
                // An array becomes one list field with an empty sample, and its items are never
                // walked. An array or scalar at the root, where the path is empty, yields no
                // field.
                if (path.Length > 0)
                {
                    fields.Add(new DataField(path, true, string.Empty));
                }

                break;
            default:
                if (path.Length > 0)
                {
                    // Strings give their text without quotes. Numbers, booleans and null give
                    // their raw JSON, so 12.50 stays "12.50" and null gives "null".
                    var text = value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? string.Empty
                        : value.GetRawText();
                    // Longer than 40 characters is cut to 39 plus an ellipsis, so a sample is at
                    // most 40 characters: 41 characters become 39 and "…".
                    fields.Add(new DataField(path, false, text.Length > 40 ? text[..39] + "…" : text));
                }

                break;
        }
    }

    /// <summary>Whether a name can stand as a field: a letter or underscore first, then letters, digits, dashes and underscores.</summary>
    internal static bool IsFieldName(string name)
        => name.Length > 0
            && (char.IsLetter(name[0]) || name[0] == '_')
            && name.All(c => char.IsLetterOrDigit(c) || c is '-' or '_');

    /// <summary>The first outline node of the name, searched depth first.</summary>
    internal static OutlineNode? FindOutlineNode(IEnumerable<OutlineNode> nodes, string name)
    {
        foreach (var node in nodes)
        {
            // A node is checked before its children, and an earlier subtree is searched fully
            // before later siblings, so with duplicate names the first one in reading order wins.
            if (node.Name == name)
            {
                return node;
            }

            if (FindOutlineNode(node.Children, name) is { } found)
            {
                return found;
            }
        }

        // Returns null when no node at any depth has the name, including when the sequence is
        // empty.
        return null;
    }

    /// <summary>The number of a page section, counted from one.</summary>
    private int SectionNumber(PageSection section) => IndexOf(section) + 1;

    /// <summary>The schema node at a dotted path; nothing when a part of the path is missing.</summary>
    internal static DataSchemaNode? FindSchemaNode(DataSchemaNode root, string path)
    {
        var node = root;
        // Only Fields is followed at each step, never a list's Item, so a part such as "lines[]"
        // matches only a field with that exact name.
        foreach (var part in path.Split('.'))
        {
            if (!node.Fields.TryGetValue(part, out var child))
            {
                // One missing part ends the search, so a path is found only when every part
                // exists.
                return null;
            }

            node = child;
        }

        return node;
    }

    /// <summary>Whether an asset is not yet among the template's assets.</summary>
    private bool IsNewAsset(KeyValuePair<string, byte[]> pair) => !assets.ContainsKey(pair.Key);

    /// <summary>The last name of a folder path; empty when there is no folder.</summary>
    internal static string FolderName(string? folder)
        => string.IsNullOrEmpty(folder) ? string.Empty : Path.GetFileName(folder.TrimEnd('/', '\\'));

    /// <summary>A template that is open: its name, its source and where it came from.</summary>
    private sealed partial record TemplateDocument(string Name, byte[] Source)
    {
        public string? Bookmark { get; init; }

        public DateTimeOffset? Modified { get; init; }

        public bool IsUntitled { get; init; }

        public bool IsSample { get; init; }

        public string? TemplateId { get; init; }

        public string? SourceUrl { get; init; }

        /// <summary>
        /// Defaults to an empty dictionary, so a document made without companions still has a
        /// dictionary to read.
        /// </summary>
        public IReadOnlyDictionary<string, string> Companions { get; init; } = new Dictionary<string, string>();
    }
}
