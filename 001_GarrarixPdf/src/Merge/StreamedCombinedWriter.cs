/*
 * Writes the combined file front to back as records arrive. The constructor claims numbers for the
 * catalog, the page tree root and, when encrypting, the encryption dictionary; Append reopens an
 * encrypted record from a plain save, starts the header at the first record's version, and runs
 * RecordCopy, which writes objects through Emit and EmitStream. New hands out numbers before they
 * are written, and _xref records each one's offset or object stream place. Finish writes shared
 * fonts, the page tree, structure tree, outlines and catalog, turns unwritten numbers into null
 * objects, and ends with the cross-reference table or stream.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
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

/// <summary>
/// Assembles pages from several documents into one PDF that is written to a stream as it is built.
/// Objects go to the stream as soon as they are written and the cross-reference goes out last,
/// so nothing needs the whole file in memory.
/// </summary>
internal sealed partial class StreamedCombinedWriter
{
    /// <summary>
    /// Pages per lowest page tree node.
    /// </summary>
    private const int PagesPerNode = 32;
    /// <summary>
    /// Kids per intermediate node, in the page tree and in number and name trees.
    /// </summary>
    private const int NodesPerTreeLevel = 64;
    /// <summary>
    /// Cap on remembered hashes of shared objects.
    /// </summary>
    private const int MaxShared = 262144;
    /// <summary>
    /// Nesting at which Copy stops rewriting in place and queues; Import uses the same cap.
    /// </summary>
    private const int MaxShareDepth = 64;
    /// <summary>
    /// Number and name tree levels walked when reading a record.
    /// </summary>
    private const int MaxTreeDepth = 32;
    /// <summary>
    /// Marks a number handed out but not yet written; offsets are non negative and packed entries
    /// stay above -2^48, so neither can equal it.
    /// </summary>
    private const long Unwritten = long.MinValue;

    private readonly Stream _stream;
    /// <summary>
    /// Output collects here first; Flush moves it to the stream once it holds 64 KiB.
    /// </summary>
    private readonly ArrayBufferWriter<byte> _buffer = new(131072);
    private readonly PdfOutput _output;
    private readonly PdfSaveOptions _options;
    /// <summary>
    /// Object streams need a cross-reference stream, so a table format turns them off.
    /// </summary>
    private readonly bool _pack;
    // The file offset of each object by number, or its place in an object stream; entry 0 is the free head.
    private readonly List<long> _xref = [0L];
    /// <summary>
    /// SHA-256 key to the output number of a shared object.
    /// </summary>
    private readonly Dictionary<UInt128, int> _shared = new();
    /// <summary>
    /// Page tree nodes for front and body pages; WritePageTree puts front nodes first.
    /// </summary>
    private readonly List<PageNode> _front = [];
    private readonly List<PageNode> _body = [];
    /// <summary>
    /// Serialized objects waiting for the next object stream, with each one's number and offset in
    /// that buffer.
    /// </summary>
    private readonly ArrayBufferWriter<byte> _packed = new();
    private readonly List<(int Number, int Offset)> _packedMembers = [];
    /// <summary>
    /// A reused buffer for serializing objects to hash them.
    /// </summary>
    private readonly ArrayBufferWriter<byte> _scratch = new();
    /// <summary>
    /// Number of the combined catalog, written by Finish after every part it names.
    /// </summary>
    private readonly int _catalog;
    private readonly int _pagesRoot;
    private readonly PdfSecurityHandler? _crypt;
    private readonly int _encrypt;
    /// <summary>
    /// Shared fonts numbered so far but not yet written, in first use order; the dictionary finds
    /// them by reference.
    /// </summary>
    private readonly List<(PdfEmbeddedFont Font, int Number)> _sharedFonts = [];
    private readonly Dictionary<PdfEmbeddedFont, int> _sharedFontNumbers = new(ReferenceEqualityComparer.Instance);
    private int _structRoot;
    private int _document;
    private PdfDictionary? _documentEntries;
    private readonly List<int> _documentKids = [];
    /// <summary>
    /// Parent tree leaves, one per tagged record, as key ranges.
    /// </summary>
    private readonly List<(long First, long Last, int Number)> _parentTree = [];
    /// <summary>
    /// ID tree leaves, one per record with IDs, as name ranges.
    /// </summary>
    private readonly List<(byte[] First, byte[] Last, int Number)> _idTree = [];
    private readonly List<int> _namespaces = [];
    private readonly HashSet<int> _namespaceSet = [];
    private PdfDictionary? _roleMap;
    private PdfDictionary? _classMap;
    /// <summary>
    /// Next free parent tree key for the next tagged record.
    /// </summary>
    private long _nextKey;
    private bool _marked;
    private string? _lang;
    private bool _mixedLang;
    private bool _langSeen;
    /// <summary>
    /// Count of tagged records so far.
    /// </summary>
    private int _tagged;
    private int _outlines;
    private int _outlineFirst;
    private int _outlineLast;
    private long _outlineCount;
    // The last top level outline item written so far; it waits for the next record's first item.
    private (PdfDictionary Item, int Number)? _outlinePending;
    private PdfObject? _outputIntents;
    private PdfObject? _viewerPreferences;
    /// <summary>
    /// The header version, and the highest version among records; Finish writes the latter as
    /// /Version when it is higher.
    /// </summary>
    private PdfVersion _version;
    private PdfVersion _highest;
    /// <summary>
    /// Set by Start, so the header is written once.
    /// </summary>
    private bool _started;

    private static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot");
    private static readonly PdfName StructElem = PdfName.Of("StructElem");
    private static readonly PdfName ParentTree = PdfName.Of("ParentTree");
    private static readonly PdfName ParentTreeNextKey = PdfName.Of("ParentTreeNextKey");
    private static readonly PdfName IdTree = PdfName.Of("IDTree");
    private static readonly PdfName RoleMap = PdfName.Of("RoleMap");
    private static readonly PdfName ClassMap = PdfName.Of("ClassMap");
    private static readonly PdfName Namespaces = PdfName.Of("Namespaces");
    private static readonly PdfName Headers = PdfName.Of("Headers");
    private static readonly PdfName Ns = PdfName.Of("NS");
    private static readonly PdfName MarkInfo = PdfName.Of("MarkInfo");
    private static readonly PdfName Marked = PdfName.Of("Marked");
    private static readonly PdfName Lang = PdfName.Of("Lang");
    private static readonly PdfName Version = PdfName.Of("Version");
    private static readonly PdfName Contents = PdfName.Of("Contents");
    private static readonly PdfName Rect = PdfName.Of("Rect");
    private static readonly PdfName Pg = PdfName.Of("Pg");
    private static readonly PdfName Outlines = PdfName.Of("Outlines");
    private static readonly PdfName Af = PdfName.Of("AF");
    private static readonly PdfName Title = PdfName.Of("Title");
    private static readonly PdfName Metadata = PdfName.Of("Metadata");
    private static readonly PdfName DocumentRole = PdfName.Of("Document");
    private static readonly PdfName OutputIntents = PdfName.Of("OutputIntents");
    private static readonly PdfName ViewerPreferences = PdfName.Of("ViewerPreferences");

    // Objects of these types belong to one place in one record and are never shared.
    private static readonly PdfName[] UniqueTypes =
    [
        PdfName.Page, PdfName.Pages, PdfName.Catalog, StructElem, StructTreeRoot,
        PdfName.Of("MCR"), PdfName.Of("OBJR"), DocumentNames.Annot, Outlines,
    ];

    private static readonly PdfName EmbeddedFiles = PdfName.Of("EmbeddedFiles");
    private static readonly PdfName EmbeddedFile = PdfName.Of("EmbeddedFile");
    private static readonly PdfName FileNameKey = PdfName.Of("F");
    private static readonly PdfName UnicodeFileNameKey = PdfName.Of("UF");
    private static readonly PdfName CalculationOrder = PdfName.Of("CO");
    private static readonly PdfName SigFlags = PdfName.Of("SigFlags");
    private static readonly PdfName Xfa = PdfName.Of("XFA");
    private static readonly PdfName RadioGroups = PdfName.Of("RBGroups");

    public StreamedCombinedWriter(Stream stream, PdfSaveOptions options)
    {
        _stream = stream;
        _options = options;
        _output = new PdfOutput(_buffer);
        _pack = options.ObjectStreams == PdfObjectStreamMode.Generate && options.XrefFormat != PdfXrefFormat.Table;
        // The catalog and page tree root take numbers 1 and 2 before anything else, and an
        // encryption dictionary takes 3.
        _catalog = New();
        _pagesRoot = New();
        if (options.Encryption is { } encryption && encryption.Kind != PdfSecurityHandlerKind.None)
        {
            _crypt = PdfSecurityHandler.Create(encryption);
            // The encryption dictionary's number is claimed now; Finish writes it.
            _encrypt = New();
        }
    }

    /// <summary>Pages written so far.</summary>
    public int PageCount { get; private set; }

    /// <summary>When true, the next pages go into the front document part of a PDF/VT file.</summary>
    public bool Front { get; set; }

    /// <summary>
    /// Fonts that appear in more than one input record. Named anywhere, their objects go in once and
    /// every record points at them, instead of every record carrying its own copy.
    /// </summary>
    public SharedFonts? Fonts { get; init; }

    /// <summary>True when the streamed writer can build the result. A caller that sets options the
    /// in-memory path understands falls back to it.</summary>
    public static bool Supports(PdfDocumentSaveOptions options) =>
        options.VersionPolicy == PdfVersionPolicy.Original &&
        options.File is { Incremental: false, Linearize: false };

    /// <summary>
    /// A record added this way opens a page label range of its own.
    /// </summary>
    public void Append(PdfDocument pdf, bool carryCatalog = false, RecordFiles? files = null) => Append(pdf, false, carryCatalog, files);

    /// <summary>Adds one blank page of this size (points). Used to set a part apart from the one before it.</summary>
    public void AppendBlank(double width, double height)
    {
        using PdfDocument blank = PdfDocument.Create();
        blank.Pages.Add(new PdfPageSize(width, height));
        // The page continues the current record, so it opens no page label range of its own.
        Append(blank, true, false);
    }

    /// <summary>Adds a page whose size follows <see cref="PdfDocument.Pages"/>'s default.</summary>
    public void AppendDefaultBlank()
    {
        using PdfDocument blank = PdfDocument.Create();
        // Passes continues false, so unlike AppendBlank this page opens a label range of its own.
        blank.Pages.Add();
        Append(blank, false);
    }

    public void Finish(string? title, PdfStream? metadata = null)
    {
        // A file with no pages never saw a version, so it starts at 1.7.
        Start(PdfVersion.Pdf17);
        // Shared fonts go first, since records only took their numbers.
        WriteSharedFonts();
        var catalog = new PdfDictionary
        {
            [PdfName.Type] = PdfName.Catalog,
            [PdfName.Pages] = Ref(_pagesRoot),
        };
        // The page tree goes out only now that every page has been placed.
        WritePageTree();
        if (_tagged > 0)
        {
            catalog.Add(StructTreeRoot, Ref(WriteStructureTree()));
        }

        if (_outlines > 0)
        {
            catalog.Add(Outlines, Ref(WriteOutlines()));
        }

        // Marked when any record said its content is marked.
        if (_marked)
        {
            catalog.Add(MarkInfo, new PdfDictionary { [Marked] = PdfBoolean.True });
        }

        // A language the tagged records agree on goes on the catalog; when they disagree none is written.
        if (_lang is not null && !_mixedLang)
        {
            catalog.Add(Lang, new PdfString(_lang));
        }

        // Output intents and viewer preferences come from the last record that carried its catalog.
        if (_outputIntents is not null)
        {
            catalog.Add(OutputIntents, _outputIntents);
        }

        if (_viewerPreferences is not null)
        {
            catalog.Add(ViewerPreferences, _viewerPreferences);
        }

        int? info = null;
        if (metadata is not null)
        {
            int number = New();
            EmitStream(number, metadata.Dictionary, metadata);
            catalog.Add(Metadata, Ref(number));
        }

        // Document level catalog entries: names, legacy destinations, the form, optional content, page
        // labels, and associated files.
        WriteDocumentParts(catalog);
        // Example: a 1.4 header from the first record and a later 1.7 record give /Version /1.7; a
        // version set in the options suppresses it.
        if (_options.Version is null && _highest > _version)
        {
            catalog.Add(Version, PdfName.Of(string.Create(CultureInfo.InvariantCulture,
                $"{_highest.Major}.{_highest.Minor}")));
        }

        // Version 1.7 has no standard /AESV3, so the document carries the extension notice a reader
        // expects. A file that asked for 2.0 is that standard's own and needs nothing beside it.
        if (_crypt is not null && (_options.Version is null ? _highest : _version) < PdfVersion.Pdf20)
        {
            catalog.Add(PdfName.Of("Extensions"), new PdfDictionary
            {
                [PdfName.Of("ADBE")] = new PdfDictionary
                {
                    [PdfName.Of("BaseVersion")] = PdfName.Of("1.7"),
                    [PdfName.Of("ExtensionLevel")] = PdfInteger.Of(8),
                }
            });
        }

        // A PDF/VT file takes its information dictionary from the identification; otherwise a title alone makes one.
        if (VariableData is { } pdfx)
        {
            info = WriteVariableData(catalog, title, pdfx);
        }
        else if (title is not null)
        {
            info = New();
            Emit(info.Value, new PdfDictionary { [Title] = new PdfString(title) });
        }

        // The catalog is written after every part it names.
        Emit(_catalog, catalog);
        // Packed objects are flushed so the scan below sees their final entries.
        FlushPacked();
        // Numbers handed out but never written become null objects.
        for (int i = 1; i < _xref.Count; i++)
        {
            if (_xref[i] == Unwritten)
            {
                // Each slot still Unwritten gets a null object, so the cross-reference has an
                // entry for every number.
                Emit(i, PdfNull.Instance);
            }
        }

        // Flushes the null objects just packed.
        FlushPacked();
        // The encryption dictionary itself is written unencrypted.
        if (_crypt is not null)
        {
            // Written straight to the output even when packing, so it never lands inside an object
            // stream.
            _xref[_encrypt] = _output.Position;
            WriteObjectHeader(_output, _encrypt);
            PdfObjectWriter.Write(_output, _crypt.Dictionary);
            _output.Write("\nendobj\n"u8);
        }

        WriteCrossReference(info);
        // Everything left in the buffer reaches the stream, which is then flushed.
        _stream.Write(_buffer.WrittenSpan);
        _buffer.ResetWrittenCount();
        _stream.Flush();
    }

    /// <summary>
    /// Every output object has generation 0.
    /// </summary>
    private static PdfReference Ref(int number) => new(new PdfObjectId(number, 0));

    private void Append(PdfDocument pdf, bool continues, bool carryCatalog, RecordFiles? files = null)
    {
        // Pending edits are committed before the file is read.
        pdf.Commit();
        if (pdf.File.IsEncrypted)
        {
            // An encrypted record is copied from a decrypted save of itself.
            var options = new PdfDocumentSaveOptions
            {
                File = new PdfSaveOptions { Encryption = PdfEncryption.None },
            };
            using PdfDocument plain = PdfDocument.Open(pdf.ToArray(options));
            // The plain copy is appended in its place with the same arguments.
            Append(plain, continues, carryCatalog, files);
            return;
        }

        FixPages(pdf);
        // A record without a version counts as 1.7.
        PdfVersion version = pdf.File.EffectiveVersion.IsDefault ? PdfVersion.Pdf17 : pdf.File.EffectiveVersion;
        // Only the first call writes the header; later records only raise _highest.
        Start(version);
        if (version > _highest)
        {
            _highest = version;
        }

        new RecordCopy(this, pdf, continues, carryCatalog, files).Run();
        // Moves the buffer to the stream once it holds 64 KiB.
        Flush();
    }

    /// <summary>
    /// The first request for a font numbers it; its object is written by WriteSharedFonts in
    /// Finish.
    /// </summary>
    private int SharedFont(PdfEmbeddedFont font)
    {
        if (!_sharedFontNumbers.TryGetValue(font, out int number))
        {
            number = New();
            _sharedFontNumbers.Add(font, number);
            _sharedFonts.Add((font, number));
        }

        return number;
    }

    private void WriteSharedFonts()
    {
        if (_sharedFonts.Count == 0)
        {
            return;
        }

        // Each object the font produces gets its own number; stream dictionaries drop Length so
        // EmitStream writes it.
        var resources = new PdfResourceWriter(value =>
        {
            int number = New();
            if (value is PdfStream stream)
            {
                var dictionary = new PdfDictionary();
                foreach (var (key, entry) in stream.Dictionary)
                {
                    if (!key.Equals(PdfName.Length))
                    {
                        dictionary[key] = entry;
                    }
                }

                EmitStream(number, dictionary, stream);
            }
            else
            {
                Emit(number, value);
            }

            return Ref(number);
        })
        {
            CompressionLevel = _options.CompressionLevel,
        };

        foreach (var (font, number) in _sharedFonts)
        {
            // The font object goes under the number records already use.
            Emit(number, font.CreateSharedObject(resources));
        }

        // Cleared so a second call writes nothing.
        _sharedFonts.Clear();
    }

    /// <summary>
    /// Reads the first 16 hash bytes as two little endian halves.
    /// </summary>
    private static UInt128 Key(ReadOnlySpan<byte> hash) =>
        new(BinaryPrimitives.ReadUInt64LittleEndian(hash), BinaryPrimitives.ReadUInt64LittleEndian(hash[8..]));

    // An object inside an object stream is kept in the cross-reference list as a negative number.
    private static long Compressed(int stream, int index) => -(((long)stream << 16) | (uint)index) - 1;

    /// <summary>
    /// The smallest byte count that holds the value, at least 1: 255 needs 1, 300 needs 2, 65535
    /// needs 2.
    /// </summary>
    private static int BytesFor(long value)
    {
        int bytes = 1;
        while (value > 255)
        {
            value >>= 8;
            bytes++;
        }

        return bytes;
    }

    /// <summary>
    /// Writes the low bytes of the value, most significant first, filling exactly the destination's
    /// length.
    /// </summary>
    private static void WriteBigEndian(Span<byte> destination, long value)
    {
        for (int i = destination.Length - 1; i >= 0; i--)
        {
            destination[i] = (byte)value;
            value >>= 8;
        }
    }

    /// <summary>
    /// Compression goes through RatioCappedDeflate with the default limits.
    /// </summary>
    private static byte[] Deflate(ReadOnlySpan<byte> data, CompressionLevel level) =>
        RatioCappedDeflate.Compress(data, level, PdfLimits.Default);

    private static void WriteObjectHeader(IBufferWriter<byte> output, int number)
    {
        PdfObjectWriter.WriteInteger(output, number);
        output.Write(" 0 obj\n"u8);
    }

    /// <summary>
    /// Numbers go out in order; a slot stays Unwritten until Emit, EmitStream or FlushPacked sets
    /// it.
    /// </summary>
    private int New()
    {
        _xref.Add(Unwritten);
        return _xref.Count - 1;
    }

    private void Start(PdfVersion first)
    {
        if (_started)
        {
            return;
        }

        _started = true;
        // A version set in the options wins over the first record's.
        PdfVersion version = _options.Version ?? first;
        // Object streams need 1.5 and encryption 1.7.
        if (_pack && version < PdfVersion.Pdf15)
        {
            version = PdfVersion.Pdf15;
        }

        if (_crypt is not null && version < PdfVersion.Pdf17)
        {
            version = PdfVersion.Pdf17;
        }

        _version = version;
        _highest = version;
        // Hashing starts before the header, so the file ID and the PDF/VT identification ID both
        // derive from the output from its first byte.
        _output.StartHash();
        PdfFileHeader.Write(version, _output);
    }

    private void Flush()
    {
        // Writes to the stream only at 64 KiB or more, so small objects are batched.
        if (_buffer.WrittenCount >= 65536)
        {
            _stream.Write(_buffer.WrittenSpan);
            _buffer.ResetWrittenCount();
        }
    }

    private void Emit(int number, PdfObject value, ReadOnlySpan<byte> serialized = default)
    {
        // Packed objects are not encrypted one by one; FlushPacked encrypts each object stream
        // whole.
        if (_pack)
        {
            // The offset is within the packed buffer; the cross-reference entry is set when the
            // object stream is written.
            _packedMembers.Add((number, _packed.WrittenCount));
            if (serialized.IsEmpty)
            {
                PdfObjectWriter.Write(_packed, value);
            }
            else
            {
                // Bytes from hashing are reused as they are.
                _packed.Write(serialized);
            }

            _packed.Write("\n"u8);
            if (_packedMembers.Count >= _options.MaxObjectsPerStream)
            {
                // The object stream is closed once it reaches the configured member count.
                FlushPacked();
            }

            return;
        }

        _xref[number] = _output.Position;
        WriteObjectHeader(_output, number);
        if (_crypt is not null)
        {
            // When encrypting, the value is encrypted for its object number and serialized anew,
            // so bytes from hashing are not used.
            PdfObjectWriter.Write(_output, _crypt.EncryptValue(value, new PdfObjectId(number, 0)));
        }
        else if (serialized.IsEmpty)
        {
            PdfObjectWriter.Write(_output, value);
        }
        else
        {
            _output.Write(serialized);
        }

        _output.Write("\nendobj\n"u8);
        Flush();
    }

    private void EmitStream(int number, PdfDictionary dictionary, PdfStream source)
    {
        // Streams are always written directly, never inside an object stream.
        _xref[number] = _output.Position;
        WriteObjectHeader(_output, number);
        var id = new PdfObjectId(number, 0);
        if (source.IsDeferred)
        {
            // Deferred data: the dictionary's Length comes from the raw length as the crypt method
            // changes it, then the data is written chunk by chunk, through an encryptor when one
            // applies, flushing the buffer after each chunk so large data need not sit in memory.
            CryptMethod method = _crypt?.StreamMethod(dictionary) ?? CryptMethod.None;
            PdfObjectWriter.WriteDictionary(_output,
                _crypt is null ? dictionary : (PdfDictionary)_crypt.EncryptValue(dictionary, id),
                0,
                PdfSecurityHandler.EncryptedLength(method, source.RawLength));
            _output.Write("\nstream\n"u8);
            using (StreamEncryptor? encryptor = method == CryptMethod.None ? null : _crypt!.OpenEncryptor(method, id, _output))
            {
                IBufferWriter<byte> target = (IBufferWriter<byte>?)encryptor ?? _output;
                foreach (bool _ in source.Deferred.WriteTo(target))
                {
                    Flush();
                }

                encryptor?.Complete();
            }

            _output.Write("\nendstream\nendobj\n"u8);
            Flush();
            return;
        }

        ReadOnlySpan<byte> data = source.RawData.Span;
        // Metadata streams stay readable, so they are never compressed here.
        if (_options.CompressUnfilteredStreams
            && !dictionary.ContainsKey(PdfName.Filter)
            && !dictionary.ContainsKey(PdfName.DecodeParms)
            && !Metadata.Equals(dictionary.GetName(PdfName.Type)))
        {
            // Data without a filter is deflated and marked FlateDecode when the options ask.
            dictionary.Add(PdfName.Filter, PdfName.FlateDecode);
            data = Deflate(data, _options.CompressionLevel);
        }

        if (_crypt is not null)
        {
            // The data is encrypted using the dictionary before the dictionary itself is
            // encrypted.
            data = _crypt.EncryptStreamData(dictionary, id, data);
            dictionary = (PdfDictionary)_crypt.EncryptValue(dictionary, id);
        }

        PdfObjectWriter.WriteStream(_output, dictionary, data, 0);
        _output.Write("\nendobj\n"u8);
        Flush();
    }

    private void FlushPacked()
    {
        if (_packedMembers.Count == 0)
        {
            return;
        }

        var header = new ArrayBufferWriter<byte>();
        // The header lists number and offset pairs for all members, space separated and ending in
        // a newline.
        for (int i = 0; i < _packedMembers.Count; i++)
        {
            PdfObjectWriter.WriteInteger(header, _packedMembers[i].Number);
            header.Write(" "u8);
            PdfObjectWriter.WriteInteger(header, _packedMembers[i].Offset);
            header.Write(i == _packedMembers.Count - 1 ? "\n"u8 : " "u8);
        }

        byte[] content = new byte[header.WrittenCount + _packed.WrittenCount];
        header.WrittenSpan.CopyTo(content);
        _packed.WrittenSpan.CopyTo(content.AsSpan(header.WrittenCount));
        // The object stream's own number comes after all its members'.
        int number = New();
        for (int i = 0; i < _packedMembers.Count; i++)
        {
            // Example: stream 40 and member 3 give 40 * 65536 + 3 = 2621443, stored as -2621444;
            // WriteCrossReference recovers it with -(entry + 1).
            _xref[_packedMembers[i].Number] = Compressed(number, i);
        }

        // First is the header length, since member offsets count from after the header.
        var dictionary = new PdfDictionary
        {
            [PdfName.Type] = PdfName.ObjStm,
            [PdfName.N] = PdfInteger.Of(_packedMembers.Count),
            [PdfName.First] = PdfInteger.Of(header.WrittenCount),
            [PdfName.Filter] = PdfName.FlateDecode,
        };
        _packedMembers.Clear();
        _packed.ResetWrittenCount();
        _xref[number] = _output.Position;
        WriteObjectHeader(_output, number);
        byte[] compressed = Deflate(content, _options.CompressionLevel);
        if (_crypt is not null)
        {
            // The whole compressed stream is encrypted once under the object stream's number.
            compressed = _crypt.EncryptObjectStream(new PdfObjectId(number, 0), compressed);
        }

        PdfObjectWriter.WriteStream(_output, dictionary, compressed, 0);
        _output.Write("\nendobj\n"u8);
        Flush();
    }

    private PageNode NodeForPage()
    {
        // Each section fills its own nodes.
        List<PageNode> nodes = Front ? _front : _body;
        if (nodes.Count == 0 || nodes[^1].Kids.Count >= PagesPerNode)
        {
            nodes.Add(new PageNode(New()));
        }

        return nodes[^1];
    }

    private void WritePageTree()
    {
        // Front nodes precede body nodes, so front pages come first whatever order records came
        // in.
        List<PageNode> level = [.. _front, .. _body];
        // Nodes are grouped 64 at a time under new parents until 64 or fewer remain, which then
        // hang under the root. Example: 3000 pages make 94 nodes, grouped into parents of 64 and
        // 30, both under the root.
        while (level.Count > NodesPerTreeLevel)
        {
            var next = new List<PageNode>();
            for (int i = 0; i < level.Count; i += NodesPerTreeLevel)
            {
                var parent = new PageNode(New());
                foreach (PageNode node in level.Skip(i).Take(NodesPerTreeLevel))
                {
                    node.Parent = parent.Number;
                    parent.Kids.Add(node.Number);
                    parent.Count += node.Count;
                    // Each node is written once its parent is known.
                    WriteNode(node);
                }

                next.Add(parent);
            }

            level = next;
        }

        var root = new PageNode(_pagesRoot);
        foreach (PageNode node in level)
        {
            node.Parent = _pagesRoot;
            root.Kids.Add(node.Number);
            root.Count += node.Count;
            WriteNode(node);
        }

        WriteNode(root);
    }

    private void WriteNode(PageNode node)
    {
        var kids = new PdfArray();
        foreach (int kid in node.Kids)
        {
            kids.Add(Ref(kid));
        }

        var dictionary = new PdfDictionary { [PdfName.Type] = PdfName.Pages };
        // Parent 0 marks the root, which has no Parent entry.
        if (node.Parent > 0)
        {
            dictionary.Add(PdfName.Parent, Ref(node.Parent));
        }

        dictionary.Add(PdfName.Kids, kids);
        dictionary.Add(PdfName.Count, PdfInteger.Of(node.Count));
        Emit(node.Number, dictionary);
    }

    private int WriteStructureTree()
    {
        var kids = new PdfArray();
        foreach (int kid in _documentKids)
        {
            kids.Add(Ref(kid));
        }

        // The Document element takes the first folded record's attributes; P and K are set after
        // them, so these always win.
        var document = new PdfDictionary
        {
            [PdfName.Type] = StructElem,
            [DocumentNames.S] = DocumentRole,
        };
        if (_documentEntries is not null)
        {
            foreach (var (key, value) in _documentEntries)
            {
                document[key] = value;
            }
        }

        document[DocumentNames.P] = Ref(_structRoot);
        document[PdfName.K] = kids;
        Emit(_document, document);

        // The parent tree is always written, as an empty tree when no record had one, and the next
        // key is the one the last tagged record left.
        var root = new PdfDictionary
        {
            [PdfName.Type] = StructTreeRoot,
            [PdfName.K] = new PdfArray([Ref(_document)]),
            [ParentTree] = Ref(WriteTree(_parentTree
                .Select(entry => ((PdfObject)PdfInteger.Of(entry.First), (PdfObject)PdfInteger.Of(entry.Last), entry.Number))
                .ToList())),
            [ParentTreeNextKey] = PdfInteger.Of(_nextKey),
        };
        if (_namespaces.Count > 0)
        {
            root.Add(Namespaces, new PdfArray(_namespaces.Select(number => Ref(number))));
        }

        if (_roleMap is { Count: > 0 })
        {
            root.Add(RoleMap, _roleMap);
        }

        if (_classMap is { Count: > 0 })
        {
            root.Add(ClassMap, _classMap);
        }

        if (_idTree.Count > 0)
        {
            root.Add(IdTree, Ref(WriteTree(_idTree
                .Select(entry => ((PdfObject)new PdfString(entry.First, false), (PdfObject)new PdfString(entry.Last, false), entry.Number))
                .ToList())));
        }

        Emit(_structRoot, root);
        return _structRoot;
    }

    private int WriteOutlines()
    {
        // The last outline item, held back for a record that never came, is written now.
        if (_outlinePending is { } pending)
        {
            Emit(pending.Number, pending.Item);
            _outlinePending = null;
        }

        Emit(_outlines, new PdfDictionary
        {
            [PdfName.Type] = Outlines,
            [PdfName.First] = Ref(_outlineFirst),
            [PdfName.Of("Last")] = Ref(_outlineLast),
            [PdfName.Count] = PdfInteger.Of(_outlineCount),
        });
        return _outlines;
    }

    /// <summary>Writes the intermediate levels of a number or name tree over leaves already written.</summary>
    private int WriteTree(List<(PdfObject First, PdfObject Last, int Number)> leaves)
    {
        // With no leaves an empty tree node is written.
        if (leaves.Count == 0)
        {
            int empty = New();
            Emit(empty, new PdfDictionary { [DocumentNames.Nums] = new PdfArray() });
            return empty;
        }

        List<(PdfObject First, PdfObject Last, int Number)> level = leaves;
        // Example: 100 leaves make intermediate nodes of 64 and 36, each with Limits from its
        // first and last leaf; up to 64 leaves hang directly under the root.
        while (level.Count > NodesPerTreeLevel)
        {
            var next = new List<(PdfObject First, PdfObject Last, int Number)>();
            for (int i = 0; i < level.Count; i += NodesPerTreeLevel)
            {
                List<(PdfObject First, PdfObject Last, int Number)> group = level.Skip(i).Take(NodesPerTreeLevel).ToList();
                int number = New();
                var node = new PdfDictionary();
                node.Add(PdfName.Kids, new PdfArray(group.Select(entry => Ref(entry.Number))));
                node.Add(DocumentNames.Limits, new PdfArray([group[0].First, group[^1].Last]));
                Emit(number, node);
                next.Add((group[0].First, group[^1].Last, number));
            }

            level = next;
        }

        int root = New();
        // The root carries Kids only, without Limits.
        Emit(root, new PdfDictionary { [PdfName.Kids] = new PdfArray(level.Select(entry => Ref(entry.Number))) });
        return root;
    }

    private void WriteCrossReference(int? info)
    {
        // The ID is the first 16 bytes of the hash of all output, finished with a fixed label;
        // both ID entries are the same.
        var id = new PdfString(_output.FinishHash("Garrarix.Pdf merge"u8).AsSpan(0, 16), true);
        var trailer = new PdfDictionary { [PdfName.Root] = Ref(_catalog) };
        if (info is int infoNumber)
        {
            trailer.Add(PdfName.Info, Ref(infoNumber));
        }

        if (_crypt is not null)
        {
            trailer.Add(PdfName.Encrypt, Ref(_encrypt));
        }

        trailer.Add(PdfName.ID, new PdfArray([id, id]));

        if (!_pack)
        {
            long start = _output.Position;
            _output.Write("xref\n0 "u8);
            PdfObjectWriter.WriteInteger(_output, _xref.Count);
            // Entry 0 is the head of the free list.
            _output.Write("\n0000000000 65535 f\r\n"u8);
            for (int i = 1; i < _xref.Count; i++)
            {
                // Each entry is exactly 20 bytes: a 10 digit offset, generation 0, type n and
                // CRLF.
                Span<byte> entry = _output.GetSpan(20);
                _xref[i].TryFormat(entry[..10], out _, "D10", CultureInfo.InvariantCulture);
                " 00000 n\r\n"u8.CopyTo(entry[10..]);
                _output.Advance(20);
                Flush();
            }

            _output.Write("trailer\n"u8);
            trailer.Add(PdfName.Size, PdfInteger.Of(_xref.Count));
            PdfObjectWriter.Write(_output, trailer);
            WriteStartXref(start);
            return;
        }

        // The cross-reference stream takes a number and records its own offset before the widths
        // are measured, so its own row fits.
        int self = New();
        long position = _output.Position;
        _xref[self] = position;
        long maxOffset = 0;
        // Starting at 65535 keeps the second field at least 2 bytes wide, which the free head's
        // generation 65535 needs.
        long maxIndex = 65535;
        for (int i = 1; i < _xref.Count; i++)
        {
            long entry = _xref[i];
            if (entry >= 0)
            {
                maxOffset = Math.Max(maxOffset, entry);
            }
            else
            {
                long packed = -(entry + 1);
                // For packed entries the stream number goes in the offset field and the index in
                // the second.
                maxOffset = Math.Max(maxOffset, packed >> 16);
                maxIndex = Math.Max(maxIndex, packed & 0xFFFF);
            }
        }

        int offsetWidth = BytesFor(maxOffset);
        int indexWidth = BytesFor(maxIndex);
        int rowWidth = 1 + offsetWidth + indexWidth;
        byte[] rows = new byte[_xref.Count * rowWidth];
        // Row 0 is type 0 with next free 0 and generation 65535.
        rows[0] = 0;
        WriteBigEndian(rows.AsSpan(1 + offsetWidth, indexWidth), 65535);
        for (int i = 1; i < _xref.Count; i++)
        {
            Span<byte> row = rows.AsSpan(i * rowWidth, rowWidth);
            long entry = _xref[i];
            if (entry >= 0)
            {
                row[0] = 1;
                WriteBigEndian(row.Slice(1, offsetWidth), entry);
            }
            else
            {
                long packed = -(entry + 1);
                row[0] = 2;
                WriteBigEndian(row.Slice(1, offsetWidth), packed >> 16);
                WriteBigEndian(row.Slice(1 + offsetWidth, indexWidth), packed & 0xFFFF);
            }
        }

        var stream = new PdfDictionary
        {
            [PdfName.Type] = PdfName.XRef,
            [PdfName.Size] = PdfInteger.Of(_xref.Count),
            [PdfName.W] = new PdfArray([PdfInteger.Of(1), PdfInteger.Of(offsetWidth), PdfInteger.Of(indexWidth)]),
        };
        foreach (var (key, value) in trailer)
        {
            // The trailer entries go into the stream dictionary.
            stream.Add(key, value);
        }

        stream.Add(PdfName.Filter, PdfName.FlateDecode);
        WriteObjectHeader(_output, self);
        PdfObjectWriter.WriteStream(_output, stream, Deflate(rows, _options.CompressionLevel), 0);
        _output.Write("\nendobj\n"u8);
        WriteStartXref(position);
    }

    private void WriteStartXref(long position)
    {
        _output.Write("\nstartxref\n"u8);
        PdfObjectWriter.WriteInteger(_output, position);
        _output.Write("\n%%EOF\n"u8);
    }

    /// <summary>
    /// A page tree node being built: its number, its parent (0 for the root), its kid numbers and
    /// its page count.
    /// </summary>
    private sealed class PageNode
    {
        public PageNode(int number)
        {
            Number = number;
            Kids = [];
        }

        public int Number { get; }

        public int Parent { get; set; }

        public List<int> Kids { get; }

        public int Count { get; set; }
    }
}
