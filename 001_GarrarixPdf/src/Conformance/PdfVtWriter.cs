using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

// The writing side of PDF/VT, the arithmetic behind `PdfVtConverter`. Unlike
// PDF/X, a VT file gains a real structure: the document catalogue grows a
// /DPartRoot, the root part names an indirect child for every document part, and
// each page points at the part that contains it through its own /DPart. Page
// order is kept: the part nodes follow the pages, so reading the tree back in
// order reproduces the pages.
//
// The part references under the root node are collected in groups of at most
// a thousand, each group one array in /DParts.
internal static class PdfVtWriter {
    // The number of parts a node may have children (PDF/VT clause 4.8.4.2).
    internal const int GroupSize = 1000;

    internal static readonly PdfName Job = PdfName.Of("Job");
    internal static readonly PdfName Record = PdfName.Of("Record");

    // Writes the part tree and the XMP identification (GTS_PDFVTVersion and
    // GTS_PDFVTModDate). An encrypted file is left as it is. Nothing else is
    // removed: the rest of the file is as the caller built it.
    public static List<string> Apply(
        PdfFile file,
        IReadOnlyList<PdfVtPart> parts,
        PdfVtConformance target,
        DateTimeOffset? modified,
        TimeProvider? clock = null) {
        // The parts are checked against the page count before the encryption test, so a bad part
        // list throws even for a file that is then left as it is.
        var pages = ValidationRun.CollectPages(file);
        CheckParts(parts, pages.Count);
        var actions = new List<string>();

        // An encrypted file gets an empty action list and no part tree or identification.
        if (file.IsEncrypted) return actions;

        // Every page must be an indirect object, because part nodes and the page's own /DPart
        // refer to it by reference; the `Id!` uses below rely on this check.
        foreach (var page in pages)
            if (page.Id is null)
                throw new ArgumentException(
                    $"Page {page.Number} is not an indirect object, so a document part cannot refer to it.", nameof(file));
            else
                // Whatever a page held from an earlier conversion is replaced by
                // the tree built here, which is what keeps a second run on an
                // already-converted file from growing it.
                page.Dictionary.Remove(PdfVtRules.DPart);

        // The root part is an indirect object of its own, made by reference
        // before the children, so they can name it as their parent.
        var root = new PdfDictionary {
            { PdfName.Type, PdfVtRules.DPartRoot },
            { PdfVtRules.RecordLevel, new PdfInteger(1) },
            { PdfVtRules.NodeNameList, new PdfArray([Job, Record]) },
        };
        // The root is added before its node, so the node can name it as /Parent; the root learns
        // its node's reference only afterwards.
        var rootReference = file.Objects.Add(root);

        var rootNode = new PdfDictionary {
            { PdfName.Type, PdfVtRules.DPart },
            { PdfName.Parent, rootReference },
        };
        var rootNodeReference = file.Objects.Add(rootNode);
        root[PdfVtRules.DPartRootNode] = rootNodeReference;

        var children = new PdfArray();
        PdfArray? group = null;

        foreach (var part in parts) {
            // Page numbers are 1-based and CheckParts has shown they are in range: a part over
            // pages 3 to 5 takes pages[2] to pages[4].
            var start = pages[part.FirstPage - 1];
            var end = pages[part.LastPage - 1];
            var node = new PdfDictionary {
                { PdfName.Type, PdfVtRules.DPart },
                { PdfName.Parent, rootNodeReference },
                { PdfVtRules.Start, new PdfReference(start.Id!.Value, file) },
            };
            // A one-page part carries only /Start, and its /End is implied.
            if (part.PageCount > 1) node[PdfVtRules.End] = new PdfReference(end.Id!.Value, file);

            var metadata = Metadata(part);
            // A part with no usable pairs gets no /DPM key at all.
            if (metadata is not null) node[PdfVtRules.Dpm] = metadata;

            var reference = file.Objects.Add(node);
            // This restores, for each page, the /DPart key removed above, now pointing at the one
            // part that contains it.
            for (var number = part.FirstPage; number <= part.LastPage; number++)
                pages[number - 1].Dictionary[PdfVtRules.DPart] = reference;

            // A new group opens when there is none yet or the last one is full, so 2500 parts give
            // arrays of 1000, 1000 and 500.
            if (group is null || group.Count == GroupSize) {
                group = [];
                children.Add(group);
            }
            group.Add(reference);
        }

        rootNode[PdfVtRules.DParts] = children;
        file.Catalog[PdfVtRules.DPartRoot] = rootReference;

        // The invariant culture keeps the counts in the action text the same under any host
        // culture.
        actions.Add(string.Create(CultureInfo.InvariantCulture,
            $"wrote the document part hierarchy: {parts.Count} part(s) over {pages.Count} page(s)"));

        // The identification is written after the tree, so an identified file always carries its
        // parts.
        WriteIdentification(file, target, modified, clock);
        actions.Add("wrote the XMP identification " + target.Name);
        return actions;
    }

    // Parts that may stand: every page in exactly one of them, in page order, at
    // least one page each (clause 4.8.3).
    internal static void CheckParts(IReadOnlyList<PdfVtPart> parts, int pageCount) {
        // An empty list is rejected even for a file with no pages, since the file needs at least
        // one part.
        if (parts.Count == 0)
            throw new ArgumentException("A PDF/VT file needs at least one document part.", nameof(parts));

        var next = 1;
        foreach (var part in parts) {
            ArgumentNullException.ThrowIfNull(part, nameof(parts));
            if (part.PageCount < 1)
                throw new ArgumentException(
                    $"The part starting on page {part.FirstPage} has {part.PageCount} pages; a part has at least one.", nameof(parts));
            // Each part must begin on the page after the previous one ends. Parts 1–3, 4–4 and 5–9
            // move `next` to 4, 5 and 10, which covers 9 pages.
            if (part.FirstPage != next)
                throw new ArgumentException(
                    $"The part starting on page {part.FirstPage} should start on page {next}: the parts cover every page once, in page order.", nameof(parts));
            next = part.LastPage + 1;
        }
        // This rejects both a shortfall and an overrun, and together with the start check it keeps
        // every LastPage within the page list.
        if (next - 1 != pageCount)
            throw new ArgumentException(
                $"The parts cover {next - 1} page(s), but the file has {pageCount}: the parts cover every page once.", nameof(parts));
    }

    // A part's own (name and text) pairs as a /DPM, null where there are none.
    internal static PdfDictionary? Metadata(PdfVtPart part) {
        PdfDictionary? metadata = null;
        foreach (var (key, value) in part.Metadata) {
            // A pair with a null or empty name or text is skipped rather than written as an empty
            // entry.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value)) continue;
            // The dictionary is made only for the first pair kept, so a part with none yields
            // null. A repeated name is assigned over the earlier one.
            metadata ??= new PdfDictionary();
            metadata[PdfName.Of(key)] = new PdfString(value);
        }
        return metadata;
    }

    // The date a file with no ModDate of its own is identified with: the
    // conversion clock, cut to whole seconds like everything the suite writes.
    internal static DateTimeOffset WholeSeconds(TimeProvider? clock)
        => new DateTimeOffset(((clock ?? TimeProvider.System).GetUtcNow().UtcTicks / 10_000_000) * 10_000_000, TimeSpan.Zero);

    // Writes the XMP packet that says which PDF/VT part this file conforms
    // to: the claim, the modification date, and the identification of the
    // file as it stood.
    //
    // The packet is built as a new stream and put in place of the old one, or
    // added to the catalogue where there was none.
    internal static void WriteIdentification(PdfFile file, PdfVtConformance target, DateTimeOffset? modified, TimeProvider? clock) {
        var run = new ValidationRun(file, 100, false);
        var prior = run.Xmp;
        var info = ValidationRun.SafeResolve(file.Trailer[Cos.Info]) as PdfDictionary;

        // The first date found wins: the caller's, then the information dictionary's ModDate, then
        // the packet's ModifyDate, then the clock. A source that yields null falls through to the
        // next.
        var moddate = modified
            ?? PdfDateText.Parse((info?.Get(Cos.ModDate) as PdfString)?.ToText())
            ?? PdfDateText.ParseIso(prior?.Get("http://ns.adobe.com/xap/1.0/", "ModifyDate"))
            ?? WholeSeconds(clock);

        var writer = new XmpWriter();

        writer.Add("http://www.npes.org/pdfvt/ns/id/", "pdfvtid", "GTS_PDFVTVersion", target.VersionKey, XmpWriter.XmpKind.Simple);
        writer.Add("http://www.npes.org/pdfvt/ns/id/", "pdfvtid", "GTS_PDFVTModDate", PdfDateText.ToIso(moddate), XmpWriter.XmpKind.Simple);

        // Only the pdfvtid namespace is dropped from the old packet, so a second run does not end
        // up with two version claims.
        if (prior is not null) {
            // The rest of the old packet is carried over, all but its own
            // PDF/VT identification.
            foreach (var (uri, prefix, name, value) in prior.AttributeProperties())
                if (uri != "http://www.npes.org/pdfvt/ns/id/") writer.Add(uri, prefix, name, value, XmpWriter.XmpKind.Simple);
            foreach (var element in prior.PropertyElements())
                if (element.NamespaceURI != "http://www.npes.org/pdfvt/ns/id/") writer.Carry(element);
        }

        var packet = new PdfStream(new PdfDictionary {
            [PdfName.Type] = PdfName.Metadata,
            [PdfName.Subtype] = Cos.XML,
        }, writer.ToArray());

        // A catalogue reference to an existing object is replaced under the same number. A direct,
        // missing or dangling entry gets a new object instead.
        if (file.Catalog[PdfName.Metadata] is PdfReference { Id.Number: var number } reference && file.Objects.Contains(number))
            file.Objects.Set(number, packet);
        else
            file.Catalog[PdfName.Metadata] = file.Objects.Add(packet);
    }
}
