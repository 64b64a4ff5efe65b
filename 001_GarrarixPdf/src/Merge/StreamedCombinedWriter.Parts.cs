/*
 * Turns the catalog level parts gathered by RecordCopy into output objects when Finish calls
 * WriteDocumentParts: name trees, older Dests, the form, optional content and page labels, each
 * written as leaves of up to 64 entries joined by WriteTree. For a PDF/VT run it also tracks
 * document parts: BeginPart opens one, PartPage names each page copied into it, EndPart writes its
 * leaf, and WriteVariableData builds the part tree and imports the identification's output intent,
 * metadata and information dictionary. FreeName supplies the numbered names that resolve clashes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Security;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Merge;

internal sealed partial class StreamedCombinedWriter
{
    /// <summary>
    /// Entries per leaf in name trees and page labels.
    /// </summary>
    private const int EntriesPerLeaf = 64;
    private readonly Dictionary<PdfName, NameTree> _nameTrees = new();
    /// <summary>
    /// Attachment identity to the output number of the first file written with it.
    /// </summary>
    private readonly Dictionary<string, int> _files = new(StringComparer.Ordinal);
    // Destination names earlier records already hold; a later record's own links to one of them are
    // resolved in place instead.
    private readonly HashSet<string> _destinationNames = new(StringComparer.Ordinal);
    private PdfDictionary? _legacyDestinations;
    /// <summary>
    /// Top level field numbers of all records, in order.
    /// </summary>
    private readonly List<int> _fields = [];
    /// <summary>
    /// Top level field names already taken, compared ordinally.
    /// </summary>
    private readonly HashSet<string> _fieldNames = new(StringComparer.Ordinal);
    private readonly List<PdfObject> _calculationOrder = [];
    private PdfDictionary? _form;
    private PdfDictionary? _formResources;
    private bool _needAppearances;
    /// <summary>
    /// Holds only the two low bits, combined over records.
    /// </summary>
    private long _sigFlags;

    /// <summary>
    /// Output numbers of optional content groups in first seen order; _layerSet keeps out repeats.
    /// </summary>
    private readonly List<int> _layers = [];
    private readonly HashSet<int> _layerSet = [];
    private readonly List<int> _layersOff = [];
    private readonly List<int> _layersLocked = [];
    private readonly List<PdfObject> _layerOrder = [];
    private readonly HashSet<string> _layerOrderSeen = new(StringComparer.Ordinal);
    private readonly List<PdfObject> _radioGroups = [];
    private readonly HashSet<string> _radioGroupsSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Usage application entries, one per event and category, each with the groups it lists.
    /// </summary>
    private readonly List<(PdfName Event, PdfObject? Category, List<int> States)> _autoStates = [];
    private PdfObject? _layerConfigName;
    // One entry per record, with the page it starts at and its own labels.
    private readonly List<(bool Front, int Start, List<(long Index, PdfObject Label)>? Labels)> _labels = [];
    private bool _labelled;
    /// <summary>
    /// Pages in the front section; body pages are counted after them.
    /// </summary>
    private int _frontPages;
    private readonly List<int> _associated = [];
    private readonly HashSet<int> _associatedSet = [];
    /// <summary>
    /// DPart leaves of front parts and of body parts, kept apart so front parts come first.
    /// </summary>
    private readonly List<int> _frontLeaves = [];
    private readonly List<int> _bodyLeaves = [];
    /// <summary>
    /// The one intermediate DPart node that all leaves hang under; it is allocated once.
    /// </summary>
    private int _partNode;
    private bool _partOpen;
    /// <summary>
    /// The leaf of the open part, 0 until its first page.
    /// </summary>
    private int _partLeaf;
    private PdfDictionary? _partMetadata;
    private List<int>? _partList;
    private int _partFirst;
    private int _partLast;
    private int _partPages;

    /// <summary>Set for a PDF/VT run: the conversion options the output follows.</summary>
    public PdfXConversionOptions? VariableData { get; init; }

    /// <summary>
    /// Latin-1 maps each byte to one character, so any name bytes become a key that compares like
    /// the bytes.
    /// </summary>
    private static string KeyText(ReadOnlySpan<byte> bytes) => Encoding.Latin1.GetString(bytes);

    /// <summary>
    /// Base64 of the written bytes, used as a set key; null gives the empty string.
    /// </summary>
    private static string Serialized(PdfObject? value) =>
        value is not null ? Convert.ToBase64String(PdfObjectWriter.ToBytes(value)) : string.Empty;

    /// <summary>Finds a name not yet taken by adding a number, and claims it.</summary>
    private static string FreeName(string name, HashSet<string> taken, bool fileName, Dictionary<string, int>? next = null)
    {
        // For a file name the number goes before the extension; other names get it appended after
        // an underscore.
        string extension = fileName ? Path.GetExtension(name) : string.Empty;
        string stem = name[..^extension.Length];
        // Counting starts at the number stored for this name, or at 2.
        int suffix = next?.GetValueOrDefault(name, 2) ?? 2;
        while (true)
        {
            string candidate = fileName
                ? string.Create(CultureInfo.InvariantCulture, $"{stem}-{suffix}{extension}")
                : string.Create(CultureInfo.InvariantCulture, $"{name}_{suffix}");
            // A free candidate is claimed in the set at once.
            if (taken.Add(candidate))
            {
                if (next is not null)
                {
                    // The next search for this name starts one past the number used. Example:
                    // "a.pdf" with "a-2.pdf" taken yields "a-3.pdf" and stores 4.
                    next[name] = suffix + 1;
                }

                return candidate;
            }

            suffix++;
        }
    }

    private void WriteDocumentParts(PdfDictionary catalog)
    {
        var names = new PdfDictionary();
        // Trees are written in ordinal order of their kind names, so the output does not depend on
        // dictionary order.
        foreach (var (kind, tree) in _nameTrees.OrderBy(entry => entry.Key.ToString(), StringComparer.Ordinal))
        {
            if (tree.Entries.Count > 0)
            {
                names.Add(kind, Ref(WriteNameTree(tree.Entries)));
            }
        }

        if (names.Count > 0)
        {
            catalog.Add(DocumentNames.Names, names);
        }

        if (_legacyDestinations is { Count: > 0 })
        {
            // The merged older Dests goes out as its own object.
            int number = New();
            Emit(number, _legacyDestinations);
            catalog.Add(DocumentNames.Dests, Ref(number));
        }

        if (_fields.Count > 0 || _form is not null)
        {
            // Fields comes first, then the merged form keys, which never include Fields.
            var form = new PdfDictionary { [DocumentNames.Fields] = new PdfArray(_fields.Select(field => Ref(field))) };
            foreach (var (key, value) in _form ?? new PdfDictionary())
            {
                form[key] = value;
            }

            if (_formResources is { Count: > 0 })
            {
                // DR is written only when it gathered something.
                form[DocumentNames.DR] = _formResources;
            }

            if (_calculationOrder.Count > 0)
            {
                form[CalculationOrder] = new PdfArray(_calculationOrder);
            }

            if (_needAppearances)
            {
                form[DocumentNames.NeedAppearances] = PdfBoolean.True;
            }

            if (_sigFlags != 0)
            {
                form[SigFlags] = PdfInteger.Of(_sigFlags);
            }

            int number = New();
            Emit(number, form);
            catalog.Add(DocumentNames.AcroForm, Ref(number));
        }

        if (_layers.Count > 0)
        {
            // Optional content is written only when some record brought groups.
            catalog.Add(DocumentNames.OCProperties, LayerProperties());
        }

        if (_labelled)
        {
            catalog.Add(DocumentNames.PageLabels, Ref(WritePageLabels()));
        }

        if (_associated.Count > 0)
        {
            catalog.Add(Af, new PdfArray(_associated.Select(file => Ref(file))));
        }
    }

    /// <summary>
    /// Builds OCProperties: every group plus one default configuration holding the name, hidden
    /// groups, order, usage application, locked groups and radio groups that records supplied.
    /// </summary>
    private PdfDictionary LayerProperties()
    {
        var config = new PdfDictionary();
        if (_layerConfigName is not null)
        {
            config.Add(DocumentNames.Name, _layerConfigName);
        }
        else if (VariableData is not null)
        {
            // A PDF/VT run without a configuration name gets "Default".
            config.Add(DocumentNames.Name, new PdfString("Default"));
        }

        if (_layersOff.Count > 0)
        {
            config.Add(DocumentNames.OFF, new PdfArray(_layersOff.Select(layer => Ref(layer))));
        }

        if (_layerOrder.Count > 0)
        {
            config.Add(DocumentNames.Order, new PdfArray(_layerOrder));
        }

        if (_autoStates.Count > 0)
        {
            var states = new PdfArray();
            foreach (var (usageEvent, category, layers) in _autoStates)
            {
                var usage = new PdfDictionary { [ViewerNames.Event] = usageEvent };
                if (category is not null)
                {
                    usage.Add(ViewerNames.Category, category);
                }

                usage.Add(DocumentNames.OCGs, new PdfArray(layers.Select(layer => Ref(layer))));
                states.Add(usage);
            }

            config.Add(ViewerNames.AS, states);
        }

        if (_layersLocked.Count > 0)
        {
            config.Add(ViewerNames.Locked, new PdfArray(_layersLocked.Select(layer => Ref(layer))));
        }

        if (_radioGroups.Count > 0)
        {
            config.Add(RadioGroups, new PdfArray(_radioGroups));
        }

        return new PdfDictionary
        {
            [DocumentNames.OCGs] = new PdfArray(_layers.Select(layer => Ref(layer))),
            [DocumentNames.D] = config,
        };
    }

    private int WriteNameTree(List<(byte[] Name, int Object)> entries)
    {
        // Sorted bytewise, since a name tree's keys must ascend.
        entries.Sort((a, b) => a.Name.AsSpan().SequenceCompareTo(b.Name.AsSpan()));
        var leaves = new List<(PdfObject First, PdfObject Last, int Number)>();
        // Example: 130 entries give leaves of 64, 64 and 2, each with its first and last name as
        // Limits.
        for (int i = 0; i < entries.Count; i += EntriesPerLeaf)
        {
            List<(byte[] Name, int Object)> group = entries.GetRange(i, Math.Min(EntriesPerLeaf, entries.Count - i));
            var names = new PdfArray();
            foreach (var (name, value) in group)
            {
                names.Add(new PdfString(name, false));
                names.Add(Ref(value));
            }

            var first = new PdfString(group[0].Name, false);
            var last = new PdfString(group[^1].Name, false);
            int number = New();
            var leaf = new PdfDictionary();
            leaf.Add(DocumentNames.Limits, new PdfArray([first, last]));
            leaf.Add(DocumentNames.Names, names);
            Emit(number, leaf);
            leaves.Add((first, last, number));
        }

        return WriteTree(leaves);
    }

    private int WritePageLabels()
    {
        var decimalStyle = new PdfDictionary { [DocumentNames.S] = DocumentNames.StyleDecimal };
        var starts = new SortedDictionary<long, PdfObject>();
        foreach (var (front, start, labels) in _labels)
        {
            // Front records count from the start of the file; body records are offset by all front
            // pages, known only now. Example: with 2 front pages, a body record at start 0 begins
            // at page index 2.
            long first = (front ? 0 : _frontPages) + start;
            // A record without a label on its first page numbers its pages in decimal.
            if (labels is null || labels.Count < 1 || labels[0].Index != 0)
            {
                // A record whose labels do not start at its first page gets a decimal range there,
                // so it does not carry on the previous record's labels.
                starts[first] = decimalStyle;
            }

            foreach (var (index, label) in labels ?? new List<(long Index, PdfObject Label)>())
            {
                // Record label keys move to absolute page indices; a later record's entry at the
                // same index replaces the earlier one.
                starts[first + index] = label;
            }
        }

        // SortedDictionary yields the entries in ascending page order.
        List<KeyValuePair<long, PdfObject>> entries = starts.ToList();
        var leaves = new List<(PdfObject First, PdfObject Last, int Number)>();
        for (int i = 0; i < entries.Count; i += EntriesPerLeaf)
        {
            List<KeyValuePair<long, PdfObject>> group = entries.GetRange(i, Math.Min(EntriesPerLeaf, entries.Count - i));
            var nums = new PdfArray();
            foreach (var (index, label) in group)
            {
                nums.Add(PdfInteger.Of(index));
                nums.Add(label);
            }

            PdfInteger low = PdfInteger.Of(group[0].Key);
            PdfInteger high = PdfInteger.Of(group[^1].Key);
            int number = New();
            var leaf = new PdfDictionary();
            leaf.Add(DocumentNames.Limits, new PdfArray([low, high]));
            leaf.Add(DocumentNames.Nums, nums);
            Emit(number, leaf);
            leaves.Add((low, high, number));
        }

        return WriteTree(leaves);
    }

    /// <summary>Starts a PDF/VT document part that holds the pages appended next.</summary>
    public void BeginPart(IReadOnlyDictionary<string, string> metadata)
    {
        // Closes the part before, which writes its leaf if it had pages.
        EndPart();
        // The node is shared by all parts.
        _partNode = _partNode == 0 ? New() : _partNode;
        _partOpen = true;
        _partMetadata = PdfVtWriter.Metadata(new PdfVtPart(1, 1) { Metadata = metadata });
        _partPages = 0;
        // The section is decided now, by Front at the time the part begins.
        _partList = Front ? _frontLeaves : _bodyLeaves;
    }

    private void PartPage(PdfDictionary copy, int target)
    {
        if (!_partOpen)
        {
            // A page of the combined output that none of the records named falls in no part, so it
            // carries a summary of its own rather than the file having an orphan page.
            BeginPart(new Dictionary<string, string> { ["Kind"] = "blank" });
        }
        // The leaf number is taken at the first page, so a part without pages writes no leaf.
        if (_partLeaf == 0)
        {
            _partLeaf = New();
            _partList!.Add(_partLeaf);
        }
        copy[PdfVtRules.DPart] = Ref(_partLeaf);
        // The first and last page numbers become the part's Start and End.
        if (_partPages == 0)
        {
            _partFirst = target;
        }
        _partLast = target;
        _partPages++;
    }

    /// <summary>
    /// For a PDF/VT run applies the page conversion to the record's file before it is copied; a
    /// file without pages is left alone.
    /// </summary>
    private void FixPages(PdfDocument pdf)
    {
        if (VariableData is { } options && pdf.Pages.Count > 0)
        {
            PdfXConverter.ApplyPages(pdf.File, options);
        }
    }

    private void EndPart()
    {
        _partOpen = false;
        // A part that got no page writes nothing.
        if (_partLeaf == 0)
        {
            _partMetadata = null;
            return;
        }
        PdfDictionary leaf = new()
        {
            [PdfName.Type] = PdfVtRules.DPart,
            [PdfName.Parent] = Ref(_partNode),
            [PdfVtRules.Start] = Ref(_partFirst),
        };
        // A range with no End describes a single page.
        if (_partPages > 1)
        {
            leaf[PdfVtRules.End] = Ref(_partLast);
        }
        if (_partMetadata is not null)
        {
            leaf[PdfVtRules.Dpm] = _partMetadata;
        }
        Emit(_partLeaf, leaf);
        // Reset so the next part's first page takes a new leaf.
        _partLeaf = 0;
        _partMetadata = null;
    }

    /// <summary>
    /// Writes the PDF/VT structure after the pages, and returns the information dictionary's number
    /// so the trailer can name it. The identification is built on a small document of its own, and
    /// its output intent, metadata and information dictionary are imported into this file.
    /// </summary>
    private int WriteVariableData(PdfDictionary catalog, string? title, PdfXConversionOptions options)
    {
        // A part left open would leave its pages without the leaf that names them.
        EndPart();
        // The node may not exist yet when no part was ever begun.
        _partNode = _partNode == 0 ? New() : _partNode;
        int full = New();
        PdfArray children = new();
        PdfArray? leaves = null;
        // Front leaves come first, then body leaves, in arrays of at most 1000 under DParts.
        foreach (int leaf in _frontLeaves.Concat(_bodyLeaves))
        {
            if (leaves is null || leaves.Count == 1000)
            {
                leaves = new PdfArray();
                children.Add(leaves);
            }
            leaves.Add(Ref(leaf));
        }
        Emit(_partNode, new PdfDictionary
        {
            [PdfName.Type] = PdfVtRules.DPart,
            [PdfName.Parent] = Ref(full),
            [PdfVtRules.DParts] = children,
        });
        Emit(full, new PdfDictionary
        {
            [PdfName.Type] = PdfVtRules.DPartRoot,
            [PdfVtRules.RecordLevel] = new PdfInteger(1),
            [PdfVtRules.NodeNameList] = new PdfArray([PdfVtWriter.Job, PdfVtWriter.Record]),
            [PdfVtRules.DPartRootNode] = Ref(_partNode),
        });
        // The catalog names the part root.
        catalog[PdfVtRules.DPartRoot] = Ref(full);
        using PdfDocument identification = PdfDocument.Create();
        identification.Pages.Add();
        if (title is not null)
        {
            identification.Info.Title = title;
        }
        // The identification document is saved and reopened as a file so its objects can be edited
        // and imported.
        using var built = PdfFile.Open(identification.ToArray());
        // Its ID is the first 16 bytes of the output hash so far, when the hash has that many,
        // used for both ID entries.
        byte[] hash = _output.CurrentHash();
        if (hash.Length >= 16)
        {
            var id = new PdfString(hash.AsSpan(0, 16), true);
            built.Trailer[PdfName.ID] = new PdfArray([id, id]);
        }
        PdfVtWriter.WriteIdentification(built, PdfVt.Vt1, options.ModificationDate, options.Clock);
        PdfXConverter.ApplyDocument(built, PdfX.X4, options);
        // One map serves all three imports, so objects they share are written once.
        var map = new Dictionary<int, int>();
        if (built.Catalog[OutputIntents] is { } output)
        {
            catalog[OutputIntents] = Import(output, map, 0);
        }
        if (built.Catalog[Metadata] is { } xmp)
        {
            catalog[Metadata] = Import(xmp, map, 0);
        }
        var info = Import(built.Trailer[PdfName.Info] ?? new PdfDictionary(), map, 0);
        // A referenced information dictionary already has its number; a direct one is written
        // here.
        if (info is PdfReference reference)
        {
            return reference.Id.Number;
        }
        int number = New();
        Emit(number, info);
        return number;
    }

    /// <summary>
    /// Copies an object of the identification file into this one, numbering each referenced object once.
    /// </summary>
    private PdfObject Import(PdfObject value, Dictionary<int, int> map, int depth)
    {
        // Past MaxShareDepth nesting a value becomes null.
        if (depth > MaxShareDepth)
        {
            return PdfNull.Instance;
        }
        if (value is PdfReference reference)
        {
            if (map.TryGetValue(reference.Id.Number, out int known))
            {
                return Ref(known);
            }
            int number = New();
            // Mapped before its content is imported, so a reference back into it reuses the
            // number.
            map[reference.Id.Number] = number;
            if (reference.Resolve() is PdfStream stream)
            {
                var copy = new PdfDictionary();
                foreach (var (key, entry) in stream.Dictionary)
                {
                    // Length is dropped; EmitStream writes the stream's own.
                    if (!key.Equals(PdfName.Length))
                    {
                        copy[key] = Import(entry, map, depth + 1);
                    }
                }
                EmitStream(number, copy, stream);
            }
            else
            {
                Emit(number, Import(reference.Resolve(), map, depth + 1));
            }
            return Ref(number);
        }
        if (value is PdfDictionary dictionary)
        {
            PdfDictionary copy = new();
            foreach (var (key, entry) in dictionary)
            {
                copy[key] = Import(entry, map, depth + 1);
            }
            return copy;
        }
        if (value is PdfArray array)
        {
            PdfArray copy = new();
            foreach (PdfObject entry in array)
            {
                copy.Add(Import(entry, map, depth + 1));
            }
            return copy;
        }
        return value;
    }
}
