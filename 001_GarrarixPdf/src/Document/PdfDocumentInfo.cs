using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// Document information (title, author, ... PDF 32000-1 14.3) whose changes are written to the
/// Info dictionary and, when the catalogue carries XMP, to the XMP packet as well, since PDF/A
/// requires the two to match.
/// </summary>
public sealed class PdfDocumentInfo
{
    private static readonly PdfName Lang = PdfName.Of("Lang");
    private static readonly PdfName Xml = PdfName.Of("XML");

    /// <summary>
    /// Dictionary keys that lose their meaning once a stream takes on new data: they describe the
    /// old stream's compression and attachment metadata (PDF 32000-1 7.3.8.2, 7.11.4.4).
    /// </summary>
    private static readonly PdfName[] OldDataKeys =
    {
        PdfName.Length, PdfName.Filter, PdfName.DecodeParms, PdfName.DL,
        PdfName.Type, PdfName.Subtype,
        AttachmentNames.F, PdfName.Of("FFilter"), PdfName.Of("FDecodeParms"),
    };

    /// <summary>
    /// Rows are indexed by (int)Field, so their order must match the Field enum exactly; adding a
    /// field means adding its row at the same position.
    /// </summary>
    private static readonly Entry[] Entries =
    {
        new(PdfName.Of("Title"), "http://purl.org/dc/elements/1.1/", "dc", "title", XmpEditor.Kind.LangAlt),
        new(PdfName.Of("Author"), "http://purl.org/dc/elements/1.1/", "dc", "creator", XmpEditor.Kind.Seq),
        new(PdfName.Of("Subject"), "http://purl.org/dc/elements/1.1/", "dc", "description", XmpEditor.Kind.LangAlt),
        new(PdfName.Of("Keywords"), "http://ns.adobe.com/pdf/1.3/", "pdf", "Keywords", XmpEditor.Kind.Simple),
        new(PdfName.Of("Creator"), "http://ns.adobe.com/xap/1.0/", "xmp", "CreatorTool", XmpEditor.Kind.Simple),
        new(PdfName.Of("Producer"), "http://ns.adobe.com/pdf/1.3/", "pdf", "Producer", XmpEditor.Kind.Simple),
        new(PdfName.Of("CreationDate"), "http://ns.adobe.com/xap/1.0/", "xmp", "CreateDate", XmpEditor.Kind.Simple),
        new(PdfName.Of("ModDate"), "http://ns.adobe.com/xap/1.0/", "xmp", "ModifyDate", XmpEditor.Kind.Simple),
        new(Lang, "http://purl.org/dc/elements/1.1/", "dc", "language", XmpEditor.Kind.Bag),
    };

    private readonly PdfDocument _document;
    /// <summary>
    /// Keyed by field index, so a field set twice in one batch keeps only its last value, and Flush
    /// writes fields in enum order.
    /// </summary>
    private readonly Dictionary<int, string?> _pending = new();
    private int _batch;
    // The editor parsed from the current metadata stream; streams are compared by identity, so
    // the editor is rebuilt exactly when the packet changes.
    private PdfStream? _parsedStream;
    private XmpEditor? _parsed;

    internal PdfDocumentInfo(PdfDocument document)
    {
        _document = document;
    }

    /// <summary>Document title; <see langword="null"/> when absent. Set to <see langword="null"/> to remove.</summary>
    public string? Title
    {
        get => Text(Field.Title);
        set => Set(Field.Title, value);
    }

    /// <summary>Author; <see langword="null"/> when absent. Set to <see langword="null"/> to remove.</summary>
    public string? Author
    {
        get => Text(Field.Author);
        set => Set(Field.Author, value);
    }

    /// <summary>Subject; <see langword="null"/> when absent. Set to <see langword="null"/> to remove.</summary>
    public string? Subject
    {
        get => Text(Field.Subject);
        set => Set(Field.Subject, value);
    }

    /// <summary>Keywords; <see langword="null"/> when absent. Set to <see langword="null"/> to remove.</summary>
    public string? Keywords
    {
        get => Text(Field.Keywords);
        set => Set(Field.Keywords, value);
    }

    /// <summary>The application that created the original document; <see langword="null"/> when absent. Set to <see langword="null"/> to remove.</summary>
    public string? Creator
    {
        get => Text(Field.Creator);
        set => Set(Field.Creator, value);
    }

    /// <summary>The application that converted it to PDF; <see langword="null"/> when absent. Set to <see langword="null"/> to remove.</summary>
    public string? Producer
    {
        get => Text(Field.Producer);
        set => Set(Field.Producer, value);
    }

    /// <summary>Creation date; <see langword="null"/> when absent. Set to <see langword="null"/> to remove.</summary>
    public DateTimeOffset? Created
    {
        get => Date(Field.Created);
        set => Set(Field.Created, value is { } date ? PdfDates.Format(date) : null);
    }

    /// <summary>Modification date; <see langword="null"/> when absent. Set to <see langword="null"/> to remove.</summary>
    public DateTimeOffset? Modified
    {
        get => Date(Field.Modified);
        set => Set(Field.Modified, value is { } date ? PdfDates.Format(date) : null);
    }

    /// <summary>Natural language of the document content (RFC 3066), e.g. <c>en-US</c>; read from the catalogue, falling back to XMP.</summary>
    public string? Language
    {
        get =>
            _document.File.Catalog.Get(Lang)?.Resolve() is PdfString text ? text.ToText() :
            ReadXmp()?.Get("http://purl.org/dc/elements/1.1/", "language", false);
        set
        {
            value = Sanitize(value, out var xmp);
            if (value == null)
                _document.File.Catalog.Remove(Lang);
            else
                _document.File.Catalog[Lang] = new PdfString(value);
            // An empty language stays in the catalogue as an empty string but is removed from XMP.
            if (xmp != null)
                Queue(Field.Language, value is { Length: > 0 } ? value : null);
        }
    }

    /// <summary>Whether the document catalogue carries an XMP metadata packet.</summary>
    public bool HasXmp => ReadXmp() != null;

    /// <summary>
    /// Applies several changes without flushing the XMP packet until the end.
    /// </summary>
    public void Update(Action<PdfDocumentInfo> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // Batches nest; only the outermost Update flushes.
        _batch++;
        try
        {
            changes(this);
        }
        catch
        {
            // An edit that throws after some writes would otherwise leave XMP and Info half-written.
            if (--_batch == 0)
                try
                {
                    Flush();
                }
                catch (Exception)
                {
                    // The thrown exception matters more than a failure to write back over it.
                }

            throw;
        }

        if (--_batch == 0)
            Flush();
    }

    private string? Text(Field field)
    {
        var entry = Entries[(int)field];
        // A string in the Info dictionary wins; XMP is consulted only when the Info entry is
        // absent or not a string.
        if (_document.File.Trailer.GetDictionary(PdfName.Info)?.Get(entry.Key)?.Resolve() is PdfString text)
            return text.ToText();
        return ReadXmp()?.Get(entry.Namespace, entry.Name, entry.Kind == XmpEditor.Kind.Seq);
    }

    private DateTimeOffset? Date(Field field)
    {
        var entry = Entries[(int)field];
        if (PdfDates.Parse(_document.File.Trailer.GetDictionary(PdfName.Info)?.Get(entry.Key)) is { } date)
            return date;
        return ReadXmp()?.Get(entry.Namespace, entry.Name, false) is { } iso && PdfDates.TryParseIso(iso, out date)
            ? date
            : null;
    }

    private string? Sanitize(string? value, out XmpEditor? xmp)
    {
        xmp = ReadXmp();
        // Text is sanitized only when a packet exists, so the Info entry and the XMP property
        // receive the same value.
        return value != null && xmp != null ? XmpEditor.Sanitize(value) : value;
    }

    private void Queue(Field field, string? value)
    {
        _pending[(int)field] = value;
        // Outside a batch each change is written to the packet at once.
        if (_batch == 0)
            Flush();
    }

    private void Set(Field field, string? value)
    {
        value = Sanitize(value, out var xmp);
        var entry = Entries[(int)field];
        var file = _document.File;
        var info = file.Trailer.GetDictionary(PdfName.Info);
        // Only a pdfaid:part of exactly "4" (surrounding whitespace ignored) counts as PDF/A-4.
        var pdfa = xmp?.Get("http://www.aiim.org/pdfa/ns/id/", "part", false)?.Trim() == "4";
        // PDF/A-4 keeps no Info entry but ModDate, and creates no Info dictionary for it.
        if (value == null || (pdfa && (field != Field.Modified || info == null)))
            info?.Remove(entry.Key);
        else
        {
            if (info == null)
            {
                info = new PdfDictionary();
                file.Trailer[PdfName.Info] = file.Objects.Add(info);
            }
            info[entry.Key] = new PdfString(value);
        }
        if (xmp != null)
            Queue(field, value);
    }

    private XmpEditor? ReadXmp()
    {
        if (_document.File.Catalog.Get(PdfName.Metadata) is not PdfStream stream)
            return null;
        if (!ReferenceEquals(stream, _parsedStream))
        {
            // TryParse may return null; that null is cached for this stream too, so a packet that
            // cannot be parsed is not parsed again and HasXmp reports false.
            _parsed = XmpEditor.TryParse(stream.ReadDecoded());
            _parsedStream = stream;
        }
        return _parsed;
    }

    private void Flush()
    {
        if (_pending.Count == 0)
            return;
        // Pending changes are copied and cleared first. If no packet is present they are discarded
        // rather than kept for later.
        var pending = _pending.ToArray();
        _pending.Clear();
        var xmp = ReadXmp();
        if (xmp == null)
            return;
        // The cached editor is edited in place. Dropping the cache first means that a failure
        // partway through makes the next read parse the stored stream again instead of returning a
        // half-edited editor.
        _parsedStream = null;
        _parsed = null;
        foreach (var (field, value) in pending.OrderBy(p => p.Key))
        {
            var entry = Entries[field];
            string? text = value;
            // Info dates use the PDF date syntax, while XMP takes ISO 8601. A value that does not
            // parse is passed through unchanged.
            if ((Field)field is Field.Created or Field.Modified && value != null)
                text = PdfDates.Parse(value) is { } stamp ? PdfDates.FormatIso(stamp) : value;
            xmp.Set(entry.Namespace, entry.Prefix, entry.Name, text, entry.Kind);
            // A MetadataDate already in the packet follows the new modification date.
            if ((Field)field == Field.Modified && text != null && xmp.Has("http://ns.adobe.com/xap/1.0/", "MetadataDate"))
                xmp.Set("http://ns.adobe.com/xap/1.0/", "xmp", "MetadataDate", text, XmpEditor.Kind.Simple);
        }
        var replacement = new PdfStream(StreamDictionary(_document.File.Catalog.Get(PdfName.Metadata) as PdfStream), xmp.ToArray());
        // An indirect packet keeps its object number, so everything else that refers to that
        // object sees the new stream. A direct or dangling entry gets a new object.
        if (_document.File.Catalog[PdfName.Metadata] is PdfReference { Id.Number: var number } && _document.File.Objects.Contains(number))
            _document.File.Objects.Set(number, replacement);
        else
            _document.File.Catalog[PdfName.Metadata] = _document.File.Objects.Add(replacement);
        // The cache points at the replacement so the next read does not parse it again.
        _parsedStream = replacement;
        _parsed = xmp;
    }

    /// <summary>
    /// The metadata stream carries over the old stream's dictionary minus the entries that
    /// describe its data: Length, Filter, DecodeParms, DL as well as the attachment hints.
    /// </summary>
    private static PdfDictionary StreamDictionary(PdfStream? old)
    {
        // Type and Subtype are always Metadata/XML. They are listed in OldDataKeys so the old
        // stream's values cannot override these.
        var dictionary = new PdfDictionary { [PdfName.Type] = PdfName.Metadata, [PdfName.Subtype] = Xml };
        if (old == null)
            return dictionary;
        foreach (var (key, value) in old.Dictionary)
            if (!OldDataKeys.Any(key.Equals))
                dictionary[key] = value;
        return dictionary;
    }

    private enum Field { Title, Author, Subject, Keywords, Creator, Producer, Created, Modified, Language }

    private readonly record struct Entry(PdfName Key, string Namespace, string Prefix, string Name, XmpEditor.Kind Kind);
}
