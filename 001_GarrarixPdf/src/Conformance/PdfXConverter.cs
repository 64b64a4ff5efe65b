using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Repairs the output intent, the page boxes, the graphics states and the metadata that stand between a
/// finished PDF and the PDF/X check. The settings of the conversion come from the options.
/// </summary>
/// <remarks>
/// The output intent is added once; a second pass finds the printer intent already there and only
/// completes its identifier.
/// </remarks>
internal static class PdfXConverter
{
    public static List<string> Apply(PdfFile file, PdfXConformance target, PdfXConversionOptions options)
    {
        var changes = new List<string>();
        // An encrypted file is never rewritten.
        if (file.IsEncrypted) return changes;

        var run = new ValidationRun(file, 100, false);
        // The fonts are embedded before the output intent is written.
        if (options.FontResolver != null || options.FontReplacements is { Count: > 0 })
        {
            PdfFontFixResult fonts = PdfFonts.Fix(run, options.FontResolver, options.FontReplacements,
                new PdfFontFixOptions { IgnoreEmbeddingRestrictions = options.IgnoreFontEmbeddingRestrictions });
            changes.AddRange(fonts.Changes);
        }

        FixCatalog(run, changes);
        FixOutputIntent(run, options, changes);
        // This runs after FixOutputIntent because, with no profile passed in, it judges DeviceRGB
        // against the profile of the PDF/X intent in the catalogue. Run earlier on a file that had
        // no such intent, it would find no profile and leave DeviceRGB untagged.
        FixDeviceRgb(run, options, changes);
        FixPageBoxes(run, changes);
        FixGraphics(run, changes);
        if (options.TurnOffWhiteOverprint)
            changes.AddRange(WhiteOverprintFix.Apply(run));
        PdfAConverter.FixIdentifier(run, changes);
        FixMetadata(run, target, options, changes);
        return changes;
    }

    /// <summary>
    /// The page-level repairs of the PDF/VT wrapping: fonts, DefaultRGB, boxes and graphics states. The
    /// catalogue, the identifier and the metadata are left alone.
    /// </summary>
    public static List<string> ApplyPages(PdfFile file, PdfXConversionOptions options)
    {
        var changes = new List<string>();
        // An encrypted file is never rewritten.
        if (file.IsEncrypted) return changes;

        var run = new ValidationRun(file, 100, false);
        if (options.FontResolver != null || options.FontReplacements is { Count: > 0 })
        {
            PdfFontFixResult fonts = PdfFonts.Fix(run, options.FontResolver, options.FontReplacements,
                new PdfFontFixOptions { IgnoreEmbeddingRestrictions = options.IgnoreFontEmbeddingRestrictions });
            changes.AddRange(fonts.Changes);
        }

        // No output intent is written on this path, so the supplied profile bytes are passed in to
        // judge DeviceRGB against. When none are supplied, the intent already in the file decides.
        FixDeviceRgb(run, options, changes, options.OutputIntentProfile.IsEmpty
            ? null : options.OutputIntentProfile.ToArray());
        FixPageBoxes(run, changes);
        FixGraphics(run, changes);
        if (options.TurnOffWhiteOverprint)
            changes.AddRange(WhiteOverprintFix.Apply(run));
        return changes;
    }

    /// <summary>
    /// Only the output intent and the PDF/X identification: the wrapping's page repairs and these together
    /// are what make a PDF/VT file also satisfy its PDF/X-4 part.
    /// </summary>
    public static List<string> ApplyDocument(PdfFile file, PdfXConformance target, PdfXConversionOptions options)
    {
        var changes = new List<string>();
        var run = new ValidationRun(file, 100, false);
        FixOutputIntent(run, options, changes);
        FixMetadata(run, target, options, changes);
        return changes;
    }

    private static void FixCatalog(ValidationRun run, List<string> changes)
    {
        PdfDictionary catalog = run.Catalog;
        // Only a catalogue /Version that is a name is checked; any other value is left as found.
        if (catalog.Get(PdfName.Version) is PdfName version && !PdfXRules.IsVersionUpTo16(version.ToString()))
        {
            // A catalogue /Version above 1.6 is removed; the file is saved as PDF 1.6.
            catalog.Remove(PdfName.Version);
            changes.Add($"removed the catalog /Version {version}; the file is saved as PDF 1.6");
        }

        PdfDictionary? ocProperties = catalog.GetDictionary(Cos.OCProperties);
        if (ocProperties == null) return;
        // /D comes first in this list, ahead of the /Configs entries; entries that do not resolve
        // to dictionaries are skipped.
        var configurations = new List<PdfDictionary>();
        if (ocProperties.GetDictionary(Cos.D) is { } d) configurations.Add(d);
        if (ocProperties.GetArray(Cos.Configs) is { } configs)
            configurations.AddRange(configs.Select(ValidationRun.SafeResolve).OfType<PdfDictionary>());

        // Each configuration without a text /Name gets a distinct one; the names already present are
        // left as found.
        var names = new HashSet<string>(
            configurations.Select(c => c.Get(Cos.Name)).OfType<PdfString>().Select(n => n.ToText()),
            StringComparer.Ordinal);
        for (int i = 0; i < configurations.Count; i++)
        {
            if (configurations[i].Get(Cos.Name) is PdfString) continue;
            // Index 0 is /D when it exists, so the default configuration gets "Default"; the entry
            // at index 2 gets "Configuration 3". A name already taken gains apostrophes until it
            // is unique: "Default", then "Default'", then "Default''".
            string name = i == 0 ? "Default" : string.Create(CultureInfo.InvariantCulture, $"Configuration {i + 1}");
            while (!names.Add(name)) name += "'";
            configurations[i][Cos.Name] = new PdfString(name);
            changes.Add("named the optional content configuration '" + name + "'");
        }
    }

    private static void FixOutputIntent(ValidationRun run, PdfXConversionOptions options, List<string> changes)
    {
        OutputIntentFacts facts = run.OutputIntents;
        PdfDictionary catalog = run.Catalog;

        // An existing PDF/X intent shall carry an identifier; nothing else in it is recast from the options.
        if (facts.PdfX.FirstOrDefault(i => i.Item4 is { DeviceClass: "prtr" } header
                && PdfXRules.IsPrintColorSpace(header.ColorSpace)) is { Item1: { } r })
        {
            // An identifier that is absent, not text, or empty is replaced by the option's, else
            // "Custom". The existing intent is kept either way, so the profile option has no
            // effect here.
            if (r.Get(Cos.OutputConditionIdentifier) is not PdfString id || id.ToText().Length == 0)
            {
                r[Cos.OutputConditionIdentifier] = new PdfString(options.OutputConditionIdentifier ?? "Custom");
                changes.Add("added the /OutputConditionIdentifier of the PDF/X output intent");
            }
            return;
        }

        PdfObject? profile = null;
        int components;
        if (!options.OutputIntentProfile.IsEmpty)
        {
            // The component count comes from the profile header; an unreadable header, or one with
            // no components, gives 4.
            components = IccHeader.TryRead(options.OutputIntentProfile.Span) is { Components: > 0 } supplied
                ? supplied.Components : 4;
            // The supplied profile is reused when the file already carries its exact bytes.
            foreach (var entry in facts.PdfA)
                if (ValidationRun.SafeResolve(entry.Item3) is PdfStream s
                    && run.Decode(s).AsSpan().SequenceEqual(options.OutputIntentProfile.Span))
                { profile = entry.Item3; break; }
        }
        else
        {
            // Without a supplied profile the printer profile of an intent already in the file is carried over.
            if (facts.PdfA.FirstOrDefault(i => i.Item4 is { DeviceClass: "prtr" } header
                    && PdfXRules.IsPrintColorSpace(header.ColorSpace)) is { Item1: not null } a)
            { profile = a.Item3; components = a.Item4!.Value.Components; }
            else
                return; // no usable intent and no profile supplied: nothing can be written.
        }

        // A new Flate stream is added only when no existing stream matched; its /N is the
        // component count found above.
        profile ??= run.File.Objects.Add(new PdfStream(
            new PdfDictionary { { Cos.N, PdfInteger.Of(components) }, { PdfName.Filter, Cos.FlateDecode } },
            PdfFonts.Deflate(options.OutputIntentProfile.Span)));

        string condition = options.OutputConditionIdentifier ?? "Custom";
        var intent = new PdfDictionary
        {
            { PdfName.Type, Cos.OutputIntent },
            { Cos.S, Cos.GtsPdfx },
            { Cos.OutputConditionIdentifier, new PdfString(condition) },
            { Cos.RegistryName, new PdfString(options.RegistryName ?? "http://www.color.org") },
            { Cos.DestOutputProfile, profile },
        };
        // The condition text goes into both /OutputCondition and /Info of the intent.
        if (options.OutputCondition != null)
        {
            intent[Cos.OutputCondition] = new PdfString(options.OutputCondition);
            intent[Cos.Info] = new PdfString(options.OutputCondition);
        }

        // An existing array has its PDF/X entries removed walking from the end, so RemoveAt never
        // shifts an entry not yet visited.
        PdfArray? intents = catalog.GetArray(Cos.OutputIntents);
        if (intents == null)
        {
            intents = new PdfArray();
            catalog[Cos.OutputIntents] = intents;
        }
        else for (int i = intents.Count - 1; i >= 0; i--)
        {
            // Every other PDF/X intent is removed; intents of other kinds stay.
            if (ValidationRun.SafeResolve(intents[i]) is PdfDictionary old
                && (old.GetName(Cos.S)?.Equals(Cos.GtsPdfx) ?? false))
                intents.RemoveAt(i);
        }
        // The new intent goes first.
        intents.Insert(0, run.File.Objects.Add(intent));
        changes.Add("added the PDF/X output intent " + condition);
    }

    private static void FixDeviceRgb(ValidationRun run, PdfXConversionOptions options, List<string> changes,
        byte[]? profile = null)
    {
        // DeviceRGB is marked as sRGB only when the printing profile is known and is not itself RGB.
        string? profileSpace = IccHeader.TryRead(profile ?? OutputProfile(run) ?? [])?.ColorSpace;
        // ICC colour space signatures are four bytes, so RGB reads "RGB " with a trailing space.
        // An absent or unreadable profile gives null, and then nothing is tagged.
        bool rgb = options.DeviceRgbAsSrgb && !(profileSpace == null || profileSpace == "RGB ");
        // Nothing is done when DeviceRGB is not in use; only an actual remap is reported.
        if (!rgb || !run.Content.DeviceColors.ContainsKey(DeviceColor.Rgb)) return;
        int counted = DefaultColorSpaces.Apply(run, DefaultColorSpaces.DefaultRgb,
            DefaultColorSpaces.AddIccBased(run.File, SrgbProfile.Bytes.Span, 3));
        // counted is the number of resource dictionaries changed: 1 gives "dictionary", 3 gives
        // "dictionaries", and zero reports nothing.
        if (counted > 0) changes.Add(string.Create(CultureInfo.InvariantCulture,
            $"marked DeviceRGB as sRGB (/DefaultRGB) in {counted} resource dictionar" +
            $"{(counted == 1 ? "y" : "ies")}, so it is colour-managed to the printing condition"));
    }

    /// <summary>The profile of the existing PDF/X output intent, when there is one to judge DeviceRGB against.</summary>
    private static byte[]? OutputProfile(ValidationRun run)
    {
        // Only the first PDF/X intent whose profile resolves to a stream counts, and its bytes are
        // returned decoded.
        if (run.Catalog.GetArray(Cos.OutputIntents) is not { } intents) return null;
        foreach (PdfObject o in intents)
            if (ValidationRun.SafeResolve(o) is PdfDictionary i && (i.GetName(Cos.S)?.Equals(Cos.GtsPdfx) ?? false)
                && ValidationRun.SafeResolve(i[Cos.DestOutputProfile]) is PdfStream profile)
                return run.Decode(profile);
        return null;
    }

    /// <summary>
    /// A page without trim and art box gets a trim box from its crop box, or its media box when the crop box
    /// is missing or not inside it; a page with both loses its art box; a bleed box reaching beyond the
    /// media box is clipped to it.
    /// </summary>
    private static void FixPageBoxes(ValidationRun run, List<string> changes)
    {
        foreach (PageEntry page in run.Pages)
        {
            PdfDictionary pageDictionary = page.Dictionary;
            // A page whose media box, own or inherited, cannot be read is skipped entirely, bleed
            // box included.
            if (PdfXRules.Box(PdfXRules.Inherited(pageDictionary, Cos.MediaBox)) is not { } media)
                continue;

            // Trim, art and bleed boxes are read from the page itself only, while media and crop
            // boxes may be inherited.
            var trim = PdfXRules.Box(pageDictionary[Cos.TrimBox]);
            var art = PdfXRules.Box(pageDictionary[Cos.ArtBox]);
            if (trim == null && art == null)
            {
                var crop = PdfXRules.Box(PdfXRules.Inherited(pageDictionary, Cos.CropBox));
                var finished = crop is { } c && PdfXRules.Within(c, media) ? c : media;
                pageDictionary[Cos.TrimBox] = Array(finished);
                // finished equals crop only when the crop box was used, so a missing crop box
                // reports "media".
                changes.Add($"set the trim box of page {page.Number} to its {(finished == crop ? "crop" : "media")} " +
                    "box; check that it is the finished size");
            }
            else if (trim != null && art != null)
            {
                // With both present the trim box is kept and the art box removed.
                pageDictionary.Remove(Cos.ArtBox);
                changes.Add($"removed the art box of page {page.Number}, which also has a trim box");
            }

            if (PdfXRules.Box(pageDictionary[Cos.BleedBox]) is { } bleed && !PdfXRules.Within(bleed, media))
            {
                // Each edge is pulled in separately. Bleed (-9, -9, 604, 851) in media (0, 0, 595,
                // 842) becomes (0, 0, 595, 842), and bleed (10, -9, 585, 851) becomes (10, 0, 585,
                // 842).
                var clipped = (Math.Max(bleed.Item1, media.Item1), Math.Max(bleed.Item2, media.Item2),
                    Math.Min(bleed.Item3, media.Item3), Math.Min(bleed.Item4, media.Item4));
                pageDictionary[Cos.BleedBox] = Array(clipped);
                changes.Add($"clipped the bleed box of page {page.Number} to its media box");
            }
        }
    }

    private static PdfArray Array((double, double, double, double) box)
        => new PdfRectangle(box.Item1, box.Item2, box.Item3, box.Item4).ToPdfArray();

    private static void FixGraphics(ValidationRun run, List<string> changes)
    {
        ContentFacts content = run.Content;
        // No transfer functions: /TR is removed and /TR2 set to /Default.
        foreach (Found state in content.GraphicsStates)
        {
            PdfDictionary gs = state.Dictionary;
            if (gs.Remove(Cos.TR)) changes.Add($"removed a transfer function (/TR) from a graphics state on page {state.Page}");
            // A /TR2 that is already /Default is left as it is and not reported.
            if (gs.ContainsKey(Cos.TR2) && Cos.Text(gs[Cos.TR2]) != "Default")
            {
                gs[Cos.TR2] = Cos.Default;
                changes.Add($"set /TR2 to /Default in a graphics state on page {state.Page}");
            }
        }
        // OPI dictionaries in XObjects.
        foreach (Found element in content.Images.Concat(content.Forms))
            if (element.Dictionary.Remove(Cos.OPI))
                changes.Add($"removed OPI information from an XObject on page {element.Page}");
    }

    private static void FixMetadata(ValidationRun run, PdfXConformance target, PdfXConversionOptions options,
        List<string> changes)
    {
        PdfFile file = run.File;
        PdfDictionary catalog = run.Catalog;
        XmpPacket? xmp = run.Xmp;
        // A missing or non-dictionary Info is replaced by a new indirect dictionary, so the dates
        // and the version can be written.
        var info = ValidationRun.SafeResolve(file.Trailer[Cos.Info]) as PdfDictionary;
        if (info == null)
        {
            info = new PdfDictionary();
            file.Trailer[Cos.Info] = file.Objects.Add(info);
        }

        // PDF date strings hold whole seconds only, so the clock is cut to whole seconds before it
        // can be written to Info or XMP.
        DateTimeOffset now = PdfVtWriter.WholeSeconds(options.Clock);
        // The document's own dates serve when it has them.
        DateTimeOffset created = PdfDateText.Parse(Text("CreationDate"))
            ?? PdfDateText.ParseIso(xmp?.Get("http://ns.adobe.com/xap/1.0/", "CreateDate")) ?? options.ModificationDate ?? now;
        // An options date overrides the document's ModDate but is only a fallback for its creation
        // date. With no dates anywhere, both become now.
        DateTimeOffset changed = options.ModificationDate ?? PdfDateText.Parse(Text("ModDate"))
            ?? PdfDateText.ParseIso(xmp?.Get("http://ns.adobe.com/xap/1.0/", "ModifyDate")) ?? created;

        info[Cos.CreationDate] = new PdfString(PdfDateText.ToPdf(created));
        info[Cos.ModDate] = new PdfString(PdfDateText.ToPdf(changed));
        // The title: the Info value when present, else the XMP title, else the one in the options.
        string? title = Text("Title") ?? NonEmpty(xmp?.Get("http://purl.org/dc/elements/1.1/", "title")) ?? options.Title;
        if (title != null)
        {
            title = XmpWriter.Sanitize(title);
            info[Cos.Title] = new PdfString(title);
        }
        // Info /Trapped is a name and XMP Trapped is text, both taken from the one option, so they
        // always agree. An existing value is overwritten, and Unknown is never written.
        string trapped = options.Trapped ? "True" : "False";
        info[Cos.Trapped] = options.Trapped ? Cos.True : Cos.False;
        info[Cos.GtsPdfxVersion] = new PdfString(target.VersionKey);

        // Properties in this set are written fresh below and skipped when the document's packet is
        // copied at the end, so none appears twice.
        var writer = new XmpWriter();
        // The properties written here are not carried over from the document's own packet.
        var declared = new HashSet<(string, string)>
        {
            ("http://www.npes.org/pdfx/ns/id/", "GTS_PDFXVersion"),
            ("http://ns.adobe.com/pdf/1.3/", "Trapped"),
            ("http://ns.adobe.com/xap/1.0/mm/", "DocumentID"),
            ("http://ns.adobe.com/xap/1.0/mm/", "VersionID"),
            ("http://ns.adobe.com/xap/1.0/mm/", "RenditionClass"),
        };
        writer.Add("http://www.npes.org/pdfx/ns/id/", "pdfxid", "GTS_PDFXVersion", target.VersionKey, XmpWriter.XmpKind.Simple);
        writer.Add("http://ns.adobe.com/pdf/1.3/", "pdf", "Trapped", trapped, XmpWriter.XmpKind.Simple);
        foreach ((string key, string xmpNs, string property) in PdfARules.InfoMapping)
        {
            declared.Add((xmpNs, property));
            // Title and the dates take the values just written to Info, so Info and XMP match;
            // other keys come from Info, sanitized.
            string? value = key switch
            {
                "Title" => title,
                "CreationDate" => PdfDateText.ToIso(created),
                "ModDate" => PdfDateText.ToIso(changed),
                _ => Text(key) is { } t ? XmpWriter.Sanitize(t) : null,
            };
            // A missing Info entry is taken from the document's own XMP.
            value ??= key == "Author"
                ? xmp?.GetItems(xmpNs, property) is { Count: 1 } author ? author[0] : null
                : xmp?.Get(xmpNs, property);
            // A property that gets no value from either source is not written, and since it is
            // already declared it is not carried over either. An Author list of two or more items
            // in the XMP is such a case.
            if (value != null)
            {
                string prefix = xmpNs == "http://purl.org/dc/elements/1.1/" ? "dc"
                    : xmpNs == "http://ns.adobe.com/pdf/1.3/" ? "pdf" : "xmp";
                // Title and Subject are language alternatives, Author is an ordered list, and
                // everything else is a simple value.
                writer.Add(xmpNs, prefix, property, value,
                    key is "Title" or "Subject" ? XmpWriter.XmpKind.LangAlt
                    : key == "Author" ? XmpWriter.XmpKind.Seq : XmpWriter.XmpKind.Simple);
            }
        }

        // An existing DocumentID is kept; only a missing or blank one is derived from the trailer
        // /ID. VersionID and RenditionClass likewise fall back to "1" and "default".
        string documentId = NonEmpty(xmp?.Get("http://ns.adobe.com/xap/1.0/mm/", "DocumentID")) ?? DocumentId(file);
        writer.Add("http://ns.adobe.com/xap/1.0/mm/", "xmpMM", "DocumentID", documentId, XmpWriter.XmpKind.Simple);
        writer.Add("http://ns.adobe.com/xap/1.0/mm/", "xmpMM", "VersionID",
            NonEmpty(xmp?.Get("http://ns.adobe.com/xap/1.0/mm/", "VersionID")) ?? "1", XmpWriter.XmpKind.Simple);
        writer.Add("http://ns.adobe.com/xap/1.0/mm/", "xmpMM", "RenditionClass",
            NonEmpty(xmp?.Get("http://ns.adobe.com/xap/1.0/mm/", "RenditionClass")) ?? "default",
            XmpWriter.XmpKind.Simple);

        // A packet claiming PDF/A-1, -2 or -3 describes the schemas it uses in an extension schema.
        string? part = xmp?.Get("http://www.aiim.org/pdfa/ns/id/", "part")?.Trim();
        if (part is "1" or "2" or "3")
        {
            declared.Add(("http://www.aiim.org/pdfa/ns/extension/", "schemas"));
            writer.AddExtensionSchema("http://www.npes.org/pdfx/ns/id/", "pdfxid", ["GTS_PDFXVersion"], null);
            writer.AddExtensionSchema("http://ns.adobe.com/pdf/1.3/", "pdf", ["Trapped"], null);
            // xmp is not null here, since part can only be non-null when a packet was read.
            bool vtDescribed = xmp!.Get("http://www.npes.org/pdfvt/ns/id/", "GTS_PDFVTVersion") != null;
            if (vtDescribed)
            {
                // GTS_PDFVTModDate is described only when the packet holds it, as a Date beside
                // the Text version.
                if (xmp.Get("http://www.npes.org/pdfvt/ns/id/", "GTS_PDFVTModDate") == null)
                    writer.AddExtensionSchema("http://www.npes.org/pdfvt/ns/id/", "pdfvtid", ["GTS_PDFVTVersion"], null);
                else writer.AddExtensionSchema("http://www.npes.org/pdfvt/ns/id/", "pdfvtid",
                    ["GTS_PDFVTVersion", "GTS_PDFVTModDate"], ["Text", "Date"]);
            }

            // The document's own schemas beyond those described here carry over.
            foreach (var (namespaceUri, element) in xmp.ExtensionSchemaItems())
                if (namespaceUri is not ("http://www.npes.org/pdfx/ns/id/" or "http://ns.adobe.com/pdf/1.3/")
                    && !(vtDescribed && namespaceUri == "http://www.npes.org/pdfvt/ns/id/"))
                    writer.KeepExtensionSchema(element);
        }

        if (xmp != null)
        {
            // The remaining properties of the document's packet are carried over with their own prefixes.
            foreach (var (schema, prefix, name, value) in xmp.AttributeProperties())
            {
                if (declared.Contains((schema, name))) continue;
                writer.Add(schema, prefix, name, value, XmpWriter.XmpKind.Simple);
            }
            foreach (XmlElement property in xmp.PropertyElements())
                if (!declared.Contains((property.NamespaceURI, property.LocalName)))
                    writer.Carry(property);
        }

        var metadata = new PdfStream(
            new PdfDictionary { { PdfName.Type, PdfName.Metadata }, { PdfName.Subtype, Cos.XML } },
            writer.ToArray());
        // A packet written in place of an existing one keeps the stream's own object number; otherwise
        // a new stream is added.
        if (catalog[PdfName.Metadata] is PdfReference r && file.Objects.Contains(r.Id.Number))
            file.Objects.Set(r.Id.Number, metadata);
        else catalog[PdfName.Metadata] = file.Objects.Add(metadata);
        changes.Add($"wrote XMP metadata identifying {target.Name}, trapped {trapped}");

        // The Info text string under a name, or null when it is absent or not text.
        string? Text(string key) => (info!.Get(PdfName.Of(key)) as PdfString)?.ToText();
    }

    /// <summary>The XMP text, or <c>null</c> when it is absent or blank.</summary>
    private static string? NonEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>The first half of the trailer's /ID, unchanged, as a UUID; the trailer /ID is not itself altered.</summary>
    private static string DocumentId(PdfFile file)
    {
        var bytes = new byte[16];
        if (file.Trailer.GetArray(PdfName.ID) is { Count: > 0 } id && id.Get(0) is PdfString s)
        {
            ReadOnlySpan<byte> first = s.Bytes;
            // An ID longer than 16 bytes is cut to its first 16. A shorter one fills only the
            // leading bytes: 8 bytes fill 0–7, and 8–15 stay zero.
            first.Slice(0, Math.Min(16, first.Length)).CopyTo(bytes);
        }
        // Guid(byte[]) reads its first three fields little-endian, so bytes 01 02 03 04 05 06 07
        // 08 … print as "04030201-0605-0807-…". The text is not the bytes in order.
        return "uuid:" + new Guid(bytes).ToString("D", CultureInfo.InvariantCulture);
    }
}
