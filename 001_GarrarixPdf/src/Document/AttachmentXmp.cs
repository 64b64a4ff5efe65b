using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Document;

/// <summary>
/// The catalog's /Metadata stream, built and merged from attachments' presets, without touching
/// the rest of the document's metadata.
/// </summary>
internal static class AttachmentXmp
{
    /// <summary>
    /// Fails when the document has a /Metadata stream that cannot be read as XMP, since merging
    /// into it would lose it.
    /// </summary>
    public static void EnsureReadable(PdfDocument document)
    {
        // Only a stream value is checked. A missing /Metadata, or one that is not a stream,
        // passes.
        if (document.File.Catalog.Get(PdfName.Metadata) is PdfStream existing && !ReadExisting(existing, out _))
            throw new InvalidOperationException("The document's /Metadata stream is not well-formed XMP, so the XMP entries of the attachment preset cannot be merged without losing it. Remove or repair the metadata first.");
    }

    private static bool ReadExisting(PdfStream stream, out XmpPacket? packet)
    {
        byte[] bytes;
        // Only these exceptions mean the stream is unreadable. Any other exception propagates.
        try { bytes = stream.ReadDecoded(); }
        catch (Exception ex) when (ex is PdfParseException or InvalidDataException or NotSupportedException)
        { packet = null; return false; }
        packet = XmpPacket.TryParse(bytes);
        // An empty stream counts as readable.
        return packet is not null || bytes.Length is 0;
    }

    private static readonly PdfName Xml = PdfName.Of("XML");

    public static void Merge(PdfDocument document, IReadOnlyList<AttachmentXmpProperty> properties)
    {
        // With no properties the catalog is left as it is, even when its metadata cannot be read.
        if (properties.Count is 0) return;
        var catalog = document.File.Catalog;
        // This runs before anything is built, so an unreadable stream is never replaced.
        EnsureReadable(document);
        XmpPacket? existing = null;
        if (catalog.Get(PdfName.Metadata) is PdfStream old)
            ReadExisting(old, out existing);
        var replacement = NewStream(Build(existing, properties));
        // An existing object number is overwritten in place, so other references to it stay valid.
        // A direct or dangling entry gets a new object instead.
        if (catalog[PdfName.Metadata] is PdfReference { } reference && document.File.Objects.Contains(reference.Id.Number))
            document.File.Objects.Set(reference.Id.Number, replacement);
        else
            catalog[PdfName.Metadata] = document.File.Objects.Add(replacement);
    }

    /// <summary>
    /// Builds a /Metadata stream from the XMP properties of the attachments' presets, each preset
    /// once. Returns null when no preset asks for any.
    /// </summary>
    public static PdfStream? ForPresets(IReadOnlyList<Attachment> attachments)
    {
        var distinct = new List<IAttachmentPreset>();
        // Walking backwards and inserting at the front orders presets by their last appearance:
        // [A, B, A] gives B, then A.
        for (var i = attachments.Count - 1; i >= 0; i--)
        {
            var preset = attachments[i].Preset;
            if (preset is not null && preset.XmpProperties is { Count: > 0 } && !distinct.Contains(preset))
                distinct.Insert(0, preset);
        }
        if (distinct.Count is 0) return null;
        var packet = Array.Empty<byte>();
        XmpPacket? existing = null;
        foreach (var preset in distinct)
        {
            // Each pass merges into the previous packet. On the same namespace and name, the later
            // preset wins.
            packet = Build(existing, preset.XmpProperties!);
            existing = XmpPacket.TryParse(packet);
        }
        return NewStream(packet);
    }

    private static PdfStream NewStream(byte[] packet) => new(new PdfDictionary
    {
        [PdfName.Type] = PdfName.Metadata,
        [PdfName.Subtype] = Xml,
    }, packet);

    private static byte[] Build(XmpPacket? existing, IReadOnlyList<AttachmentXmpProperty> properties)
    {
        // Only the first property with a given namespace and name is written. Later duplicates are
        // skipped.
        var declared = new HashSet<(string Ns, string Name)>();
        var writer = new XmpWriter();
        var extensions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in properties.GroupBy(p => p.NamespaceUri, StringComparer.Ordinal))
        {
            // The first property's prefix serves the whole namespace.
            var prefix = group.First().Prefix;
            var names = new List<string>();
            foreach (var property in group)
                if (declared.Add((property.NamespaceUri, property.Name)))
                {
                    writer.Add(property.NamespaceUri, prefix, property.Name, property.Value, XmpWriter.XmpKind.Simple);
                    names.Add(property.Name);
                }
            // A namespace outside the predefined ones is declared in an extension schema.
            if (!XmpPacket.PredefinedNamespaces.Contains(group.Key))
            {
                extensions.Add(group.Key);
                writer.AddExtensionSchema(group.Key, prefix, names);
            }
        }
        if (existing is not null)
        {
            if (extensions.Count > 0)
            {
                // Marking the schemas container as declared stops the old one from being copied
                // whole. Its schemas are kept one by one below, except for namespaces redeclared
                // here.
                declared.Add(("http://www.aiim.org/pdfa/ns/extension/", "schemas"));
                foreach (var (uri, schema) in existing.ExtensionSchemaItems())
                    if (uri is null || !extensions.Contains(uri))
                        writer.KeepExtensionSchema(schema);
            }
            foreach (var (ns, prefix, name, value) in existing.AttributeProperties())
                // Existing properties are kept unless a preset sets them or declares their namespace.
                if (!declared.Contains((ns, name)) && !extensions.Contains(ns))
                    writer.Add(ns, prefix, name, value, XmpWriter.XmpKind.Simple);
            foreach (var element in existing.PropertyElements())
                if (!declared.Contains((element.NamespaceURI, element.LocalName))
                    && !extensions.Contains(element.NamespaceURI))
                    writer.Carry(element);
        }
        return writer.ToArray();
    }
}
