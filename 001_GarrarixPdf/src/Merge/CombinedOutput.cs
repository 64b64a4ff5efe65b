/*
 * Gathers every record of a merge run into a single PDF. On the first write it chooses whether to
 * stream pages straight to the target through a StreamedCombinedWriter or to hold them in one
 * in-memory PdfDocument that Finish saves. `_streaming` stays null until that choice is made, and
 * attachments given to Attach before then wait in `_pending` and are replayed into whichever path
 * is picked. For PDF/VT runs each part's metadata is recorded as the part starts. The held path
 * then converts the saved bytes using the parts' page ranges, while the streamed path reads the
 * written file back and validates it. Duplex runs pad every record, separator and cover that has
 * an odd page count with a blank page sized like its last page.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Merge;

/// <summary>One document for the whole run, pages in order.</summary>
internal sealed class CombinedOutput : MergeOutput
{
    private readonly Stream _stream;
    private readonly CombinedCatalog _catalog;
    /// <summary>
    /// Held-path PDF/VT parts: the 1-based first page of each part with its metadata, kept in page
    /// order and turned into page ranges by Parts.
    /// </summary>
    private readonly List<(int Start, Dictionary<string, string>? Meta)> _parts = new();

    private PdfDocument? _document;
    private StreamedCombinedWriter? _streamed;
    /// <summary>
    /// Null until the mode is decided, then true for streamed and false for held; once set, the
    /// code never changes it to the other value.
    /// </summary>
    private bool? _streaming;
    private List<Attachment>? _pending;
    /// <summary>
    /// Set only when streaming starts for a PDF/VT run; an `_origin` of -1 marks a target that
    /// could not seek, and CheckPrint then skips validation.
    /// </summary>
    private ValidationProfile? _printCheck;
    private long _origin = -1;

    public CombinedOutput(Stream stream)
    {
        _stream = stream;
        _catalog = new CombinedCatalog();
    }

    internal override bool IsCombined => true;

    /// <summary>What the pages' own catalogues contribute, and the verdict of doing so.</summary>
    internal CombinedCatalog Catalog => _catalog;

    /// <summary>
    /// Creates the held document on first use with the run's limits, and returns that same instance
    /// afterwards.
    /// </summary>
    internal PdfDocument Document(MergeRun run)
    {
        return _document ??= PdfDocument.Create(null, run.Options.Limits);
    }

    /// <summary>The document the run built, or null while it still streams.</summary>
    internal PdfDocument? Created => _document;

    /// <summary>True once the pages have been streamed to the target, false while they are held.</summary>
    internal bool? Streamed => _streaming;

    /// <summary>
    /// Returns the 1-based number that the record's first page gets, taken before the append: with
    /// 6 pages already written, the record starts at page 7.
    /// </summary>
    internal override int Write(MergeDocument document, PdfDocument pdf, MergeRun run)
    {
        ArgumentNullException.ThrowIfNull(pdf);

        if (Streaming(run))
        {
            var first = _streamed!.PageCount + 1;
            // The per-part meta has to start before the part's pages and attachments are written.
            if (run.PdfVt is not null) _streamed.BeginPart(RecordPart(document, run));
            // TakeFileNames registers the record's attachment names with the run before the writer
            // copies them.
            Append(pdf, run, Carry(run), TakeFileNames(pdf, run));
            _catalog.Written(run);
            return first;
        }

        var combined = Document(run);
        var firstPage = combined.Pages.Count + 1;
        // The per-part metadata is recorded ahead of Append.
        if (run.PdfVt is not null) _parts.Add((firstPage, RecordPart(document, run)));
        Append(combined, pdf, run, Carry(run), document.Record.Number);
        _catalog.Written(run);
        run.Report.Pages = combined.Pages.Count;
        return firstPage;
    }

    /// <summary>
    /// Separators never carry catalog entries, and on the held path they have no record number for
    /// warnings.
    /// </summary>
    internal override void WriteExtra(PdfDocument pdf, MergeRun run)
    {
        if (Streaming(run))
        {
            if (run.PdfVt is not null) _streamed!.BeginPart(Part("separator"));
            Append(pdf, run, false, TakeFileNames(pdf, run));
            return;
        }

        var combined = Document(run);
        if (run.PdfVt is not null)
            _parts.Add((combined.Pages.Count + 1, Part("separator")));
        Append(combined, pdf, run, false, null);
        run.Report.Pages = combined.Pages.Count;
    }

    internal override void Finish(MergeRun run)
    {
        // When no record was written the mode is still null, so CanStream decides it here.
        if (_streaming ?? CanStream(run))
        {
            FinishStreamed(run);
            return;
        }

        _streaming = false;
        // `_pending` is cleared before Attach, so the same list is never replayed twice.
        if (_pending is { } pending)
        {
            _pending = null;
            Attach(pending, run);
        }

        var document = Document(run);
        try
        {
            if (run.Options.Cover is { } cover)
            {
                using var summary = run.RenderSummary(cover);
                var start = document.Pages.Count;
                // Summary pages go in at index 0, so every record page moves back by the number of
                // pages added.
                document.Pages.Insert(0, [.. summary.Pages], null);
                var added = document.Pages.Count - start;
                // A 3-page cover in a duplex run gets a blank inserted at index 3, which makes
                // added 4 so the first record starts on a new sheet.
                if (run.Options.Duplex && added % 2 == 1)
                {
                    document.Pages.InsertBlank(added, Size(document.Pages[added - 1]));
                    added++;
                }
                document.ReleaseImporter(summary);
                // Record page numbers in the report move by the same amount that the part starts
                // move below.
                run.Report.ShiftPages(added);
                // The cover and its blank twin carry part 1.
                for (var i = 0; i < _parts.Count; i++)
                    _parts[i] = (_parts[i].Start + added, _parts[i].Meta);
                // Existing part starts are shifted by added before the cover part is inserted
                // ahead of them at page 1.
                _parts.Insert(0, (1, Part("cover")));
            }
            // An output with no pages at all still gets one page.
            if (document.Pages.Count == 0) document.Pages.Add();
            // The catalogue's language is applied only when the document's catalog has no Lang
            // entry of its own.
            if (_catalog.Language is { } lang && document.File.Catalog.Get(PdfName.Of("Lang")) is null)
                document.Info.Language = lang;

            if (run.PdfVt is not null) WarnClaim(run);
            // Outside PDF/VT the catalogue may build XMP from the constant title, subject and
            // keywords; the stream becomes the catalog's Metadata entry. Otherwise, including
            // every PDF/VT run, a constant title goes to Info.
            if (run.PdfVt is null && _catalog.Xmp(run, Title(run), Constant(run.Options.Subject), Constant(run.Options.Keywords)) is { } built)
            {
                document.File.Catalog[PdfName.Metadata] = document.File.Objects.Add(new PdfStream(built.Item3, built.Item1));
                if (built.Item2 is { } xmpTitle && !NoInfo) document.Info.Title = xmpTitle;
            }
            else if (Title(run) is { } title) document.Info.Title = title;
            run.Report.Pages = document.Pages.Count;

            if (run.PdfVt is { } print)
            {
                // The whole document is serialized to memory and converted with one page range per
                // recorded part. The converted bytes are written in place of calling Save.
                var converted = PdfVt.Convert(document.ToArray(SaveOptions(run)), Parts(document.Pages.Count), print);
                run.Report.Conformance = converted.Report;
                _stream.Write(converted.Data.Span);
                return;
            }

            document.Save(_stream, SaveOptions(run));
        }
        finally { document.Dispose(); }
    }

    /// <summary>True when the run can stream, false when the document has to be built again.</summary>
    internal static bool CanStream(MergeRun run) => StreamedCombinedWriter.Supports(run.PdfVt is not { } print ? run.SaveOptions(null) : run.SaveOptions(null) with
    {
        File = PrintFile(print)
    });

    /// <summary>The save options a written PDF/VT run actually produces.</summary>
    private static PdfSaveOptions PrintFile(PdfXConversionOptions print) =>
        PdfX.GetSaveOptions(PdfX.X4, print.SaveOptions);

    /// <summary>The per-part metadata an organizer carries into its part.</summary>
    private static Dictionary<string, string> RecordPart(MergeDocument document, MergeRun run)
    {
        // TryAdd keeps manifest fields from overwriting Kind, RecordNumber or RecordKey when a
        // field has one of those names.
        var meta = Part("record");
        meta["RecordNumber"] = document.Record.Number.ToString(CultureInfo.InvariantCulture);
        meta["RecordKey"] = document.Key;
        // The manifest fields.
        foreach (var field in run.Options.ManifestFields)
            meta.TryAdd(field, document.Record.Text(field, run.Culture));
        return meta;
    }

    /// <summary>The <c>VTMSParts</c> description a combined context keeps for itself.</summary>
    private static Dictionary<string, string> Part(string kind) =>
        new(StringComparer.Ordinal) { ["Kind"] = kind };

    /// <summary>
    ///     Names the claims the combined job does not carry.
    /// </summary>
    private void WarnClaim(MergeRun run)
    {
        // Warns only when the catalogue recorded a conformance claim from the pages, and names
        // that claim.
        if (_catalog.Conformance is not { } carried) return;

        run.Report.AddWarning(null,
            $"PDF/VT output does not carry the template's {carried} identification, XMP metadata or " +
            "output intents; the combined PDF claims PDF/VT and PDF/X-4 only.");
    }

    /// <summary>Holds attachments of the combined document for later, or adds them at once.</summary>
    internal void Attach(IReadOnlyCollection<Attachment> attachments, MergeRun run)
    {
        // An empty collection changes nothing, so it never creates `_pending`.
        if (attachments.Count == 0) return;
        switch (_streaming)
        {
            case true: WriteAttachments(attachments, run); break;
            case false:
                foreach (var attachment in attachments) Document(run).Attachments.Add(attachment);
                break;
            // While the mode is undecided, attachments queue here until Streaming, StartStreaming
            // or Finish replays them.
            default: (_pending ??= []).AddRange(attachments); break;
        }
    }

    /// <summary>
    /// Catalog entries from a record are copied only outside PDF/VT, and only when the catalogue
    /// says the next record should carry them.
    /// </summary>
    private bool Carry(MergeRun run) => run.PdfVt is null && _catalog.CarryNext;

    /// <summary>
    /// PDF/VT runs keep the run's options unchanged. Otherwise PDF/A-1 forces a table
    /// cross-reference, no object streams and no compression of unfiltered streams. PDF/A-4 or
    /// PDF/UA-2 raise the version to 2.0. Because (1, _) is matched first, PDF/A-1 together with
    /// PDF/UA-2 stays on the part-1 settings.
    /// </summary>
    private PdfDocumentSaveOptions SaveOptions(MergeRun run)
    {
        var file = run.SaveOptions(null);
        if (run.PdfVt is not null) return file;
        // PDF/A-1 forbids object streams (ISO 19005-1:2005, 6.1.7.2) and compressed cross-reference
        // streams (6.1.7.3), and its syntax rules predate PDF 1.5.
        return (_catalog.PdfAPart, _catalog.PdfUaPart) switch
        {
            (1, _) => file with
            {
                File = file.File with { XrefFormat = PdfXrefFormat.Table, ObjectStreams = PdfObjectStreamMode.Disable, CompressUnfilteredStreams = false }
            },
            (4, _) or (_, 2) => file with { File = file.File with { Version = PdfVersion.Pdf20 } },
            _ => file,
        };
    }

    /// <summary>
    /// Under PDF/A-4 the XMP title is not copied into the Info dictionary.
    /// </summary>
    private bool NoInfo => _catalog.PdfAPart == 4;

    /// <summary>The run's title, as one string free of merge fields.</summary>
    private static string? Title(MergeRun run) => Constant(run.Options.Title);

    /// <summary>The text of <paramref name="value" />, or null while it still has fields to fill in.</summary>
    private static string? Constant(string? value) => value is null || MergeText.Fields(value).Count > 0 ? null : value;

    /// <summary>
    /// Decides the mode on the first call and returns the stored value afterwards. Held mode stops
    /// the run sharing fonts, which only the streamed writer is given, and moves pending
    /// attachments into the new document.
    /// </summary>
    private bool Streaming(MergeRun run)
    {
        if (_streaming is null)
        {
            if (CanStream(run)) StartStreaming(run);
            else
            {
                _streaming = false;
                run.StopSharingFonts();
                // The pending attachments are the snapshot the held path keeps.
                if (_pending is { } pending) { _pending = null; Attach(pending, run); }
            }
        }
        return _streaming.Value;
    }

    /// <summary>
    /// A later call, such as the one from FinishStreamed, keeps the existing writer, profile and
    /// origin.
    /// </summary>
    [MemberNotNull(nameof(_streamed))]
    private void StartStreaming(MergeRun run)
    {
        _streaming = true;
        if (_streamed is null && run.PdfVt is { } check)
        {
            // The licence is checked and the profile is built before any byte is written. The
            // stream position is remembered so CheckPrint reads back from where this job began.
            PdfX.RequireLicence(check.AlsoCheck);
            _printCheck = PdfX.OwnFileProfile(PdfX.X4, PdfVt.WithVt1(check));
            _origin = _stream.CanSeek ? _stream.Position : -1;
        }
        // A PDF/VT writer uses the PDF/X-4 save options that CanStream tested; other runs use the
        // same file settings as the held path.
        _streamed ??= new StreamedCombinedWriter(_stream, run.PdfVt is { } print ? PrintFile(print) : SaveOptions(run).File)
        {
            Fonts = run.SharedFonts,
            VariableData = run.PdfVt
        };
        if (_pending is { } pending)
        {
            _pending = null;
            WriteAttachments(pending, run);
        }
    }

    /// <summary>
    /// The attachments are wrapped in a new document that carries nothing else, and it is appended
    /// like a record with no catalog entries and no file names.
    /// </summary>
    private void WriteAttachments(IEnumerable<Attachment> attachments, MergeRun run)
    {
        using var attachmentsFile = PdfDocument.Create(null, run.Options.Limits);
        foreach (var attachment in attachments) attachmentsFile.Attachments.Add(attachment);
        _streamed!.Append(attachmentsFile, false, null);
    }

    /// <summary>
    /// Streamed counterpart of the static Append: pads an odd-length duplex record using its last
    /// page's media box, and keeps Report.Pages in step with the writer.
    /// </summary>
    private void Append(PdfDocument pdf, MergeRun run, bool carryCatalog, RecordFiles files)
    {
        _streamed!.Append(pdf, carryCatalog, files);
        if (run.Options.Duplex && pdf.Pages.Count % 2 == 1)
        {
            var last = pdf.Pages[^1].MediaBox;
            _streamed.AppendBlank(last.Width, last.Height);
        }
        run.Report.Pages = _streamed.PageCount;
    }

    private void FinishStreamed(MergeRun run)
    {
        // Starts streaming when Finish found the mode undecided.
        StartStreaming(run);
        if (run.Options.Cover is { } cover)
        {
            using var summary = run.RenderSummary(cover);
            // Front is set only while the cover pages and their duplex blank are appended.
            _streamed!.Front = true;
            if (run.PdfVt is not null) _streamed.BeginPart(Part("cover"));
            var start = _streamed.PageCount;
            _streamed.Append(summary, false, null);
            var added = _streamed.PageCount - start;
            if (run.Options.Duplex && added % 2 == 1)
            {
                var last = summary.Pages[^1].MediaBox;
                _streamed.AppendBlank(last.Width, last.Height);
                added++;
            }
            _streamed.Front = false;
            run.Report.ShiftPages(added);
        }
        // An empty job still gets one default blank page, which under PDF/VT is its own part.
        if (_streamed!.PageCount == 0)
        {
            if (run.PdfVt is not null) _streamed.BeginPart(Part("blank"));
            _streamed.AppendDefaultBlank();
        }
        run.Report.Pages = _streamed.PageCount;
        // PDF/VT finishes with the constant title and no XMP stream, then validates the written
        // file.
        if (run.PdfVt is { } print)
        {
            WarnClaim(run);
            _streamed.Finish(Title(run), null);
            CheckPrint(run, print);
            return;
        }
        if (_catalog.Xmp(run, Title(run), Constant(run.Options.Subject), Constant(run.Options.Keywords)) is { } built)
        {
            // The built XMP stream goes to the writer; under PDF/A-4 the title argument is null.
            _streamed.Finish(NoInfo ? null : built.Item2, new PdfStream(built.Item3, built.Item1));
            return;
        }
        _streamed.Finish(Title(run), null);
    }

    /// <summary>Reads the finished job back under <see cref="PdfValidator" />.</summary>
    private void CheckPrint(MergeRun run, PdfXConversionOptions print)
    {
        // Read-back needs the start offset recorded in StartStreaming, a readable stream and the
        // profile; if any is missing the run gets a warning, not an error.
        if (_origin < 0 || !_stream.CanRead || _printCheck is null)
        {
            run.Report.AddWarning(null, "The PDF/VT output went to a stream that cannot seek and be read back, " +
                "so the written file was not checked; MergeReport.Conformance stays empty.");
            return;
        }

        var limits = run.Options.Limits ?? PdfLimits.Default;
        // The job's length is the distance from `_origin` to the current position: starting at 100
        // and ending at 5100 gives 5000 bytes, which is compared with MaxFileBytes.
        var end = _stream.Position;
        if (end - _origin > limits.MaxFileBytes)
        {
            run.Report.AddWarning(null, string.Create(CultureInfo.InvariantCulture, $"The PDF/VT output has {end - _origin} bytes, more than " +
                $"MergeOptions.Limits.MaxFileBytes ({limits.MaxFileBytes}), so the written file was not checked; " +
                $"MergeReport.Conformance stays empty."));
            return;
        }

        ValidationReport report;
        try
        {
            // The file is opened as a window beginning at `_origin`, so validation sees this job
            // from its first byte.
            using var file = PdfFile.OpenWindowed(_stream, _origin, new() { Limits = limits });
            report = PdfValidator.Run(file, _printCheck);
        }
        catch (Exception ex) when (ex is PdfParseException or IOException or NotSupportedException or ObjectDisposedException)
        {
            run.Report.AddWarning(null, "The written PDF/VT output could not be read back, so it was not checked; " +
                "MergeReport.Conformance stays empty. " + ex.Message);
            return;
        }
        finally { _stream.Position = end; }

        run.Report.Conformance = report;
        // An invalid report throws only when the options ask for it; otherwise it stays in
        // Report.Conformance.
        if (!report.IsValid && print.OnUnfixable == Unfixable.Throw)
            throw new PdfConformanceException(report);
    }

    /// <summary>The pages the job's parts cover, one entry per recorded part.</summary>
    private List<PdfVtPart> Parts(int pageCount)
    {
        // Adds a leading blank part when nothing starts at page 1, so the ranges cover every page.
        // Each part ends the page before the next part starts, and the last part ends at
        // pageCount: starts 1, 4 and 9 with 12 pages give counts 3, 5 and 4.
        if (_parts.Count == 0 || _parts[0].Start != 1) _parts.Insert(0, (1, Part("blank")));
        var result = new List<PdfVtPart>(_parts.Count);
        for (var i = 0; i < _parts.Count; i++)
        {
            var last = i + 1 < _parts.Count ? _parts[i + 1].Start - 1 : pageCount;
            result.Add(new(_parts[i].Start, last - _parts[i].Start + 1) { Metadata = _parts[i].Meta });
        }
        return result;
    }

    /// <summary>
    /// Only these two catalog entries are carried from a record into the combined catalog.
    /// </summary>
    private static readonly PdfName[] CarriedKeys = [PdfName.Of("OutputIntents"), PdfName.Of("ViewerPreferences")];

    /// <summary>
    ///     The file names a record's attachments carry, registered with the run under the
    ///     names the combined document gives them.
    /// </summary>
    private static RecordFiles TakeFileNames(PdfDocument pdf, MergeRun run)
    {
        // Each attachment name is registered under its identity, and the returned set is handed to
        // the writer with the record.
        var files = MergeRun.FilesOf(pdf);
        foreach (var (key, value) in files.Entries)
            run.CombinedFileName(key, files.Identity(key, value));
        return files;
    }

    /// <summary>Names <paramref name="pdf" />'s pages and attachments into <paramref name="combined" />.</summary>
    private static void Append(PdfDocument combined, PdfDocument pdf, MergeRun run, bool carryCatalog, int? number)
    {
        var files = MergeRun.FilesOf(pdf);
        // The mapping runs ahead of the append so attached files shared between the records
        // carrying them are imported once. Only copied references map.
        var importer = combined.ImporterFor(pdf);
        foreach (var (key, value) in files.Entries)
        {
            // Only references that have an identity take part; a copy kept from an earlier record
            // is mapped so the importer reuses it instead of importing the file again.
            if (value is not PdfReference reference || files.Identity(key, value) is not { } identity) continue;
            if (run.SharedCopy(identity) is { } mapped) importer.MapTo(reference, mapped);
        }
        combined.Pages.Append(pdf);
        // Names come from the run. Once the combined document holds MaxAttachments files, the name
        // is released again and the file is skipped with a warning for this record.
        combined.Attachments.CopyRenamed(pdf,
            (key, value) => run.CombinedFileName(key, files.Identity(key, value)),
            (_, name) =>
            {
                run.ForgetCombinedFile(name);
                run.Report.AddWarning(number, string.Create(CultureInfo.InvariantCulture,
                    $"The file {name} was not attached: the combined document lists " +
                    $"{combined.File.Limits.MaxAttachments} files, the most MergeOptions.Limits.MaxAttachments " +
                    $"allows. Raise the limit, or write the records to separate files."));
            });
        foreach (var (key, value) in files.Entries)
        {
            if (value is not PdfReference reference || files.Identity(key, value) is not { } identity) continue;
            // Reached only under the name the merge gave it, so a recorded copy stays interchangeable.
            if (importer.CopiedObject(reference.Id.Number) is { } copy) run.KeepSharedCopy(identity, copy);
        }
        if (carryCatalog)
        {
            var source = pdf.File.Catalog;
            foreach (var key in CarriedKeys)
            {
                if (source.Get(key) is not { } value) continue;
                // Carried values go through the same importer, so the objects they reference are
                // copied into the combined file.
                combined.File.Catalog[key] = importer.ImportValue(value);
            }
        }
        // The importer is released only after the catalog values have been imported.
        combined.ReleaseImporter(pdf);
        // An odd page count gets a blank page so the next document starts on a new sheet.
        if (run.Options.Duplex && pdf.Pages.Count % 2 == 1)
        {
            // The blank takes the width and height of the record's last page.
            var last = combined.Pages[^1];
            combined.Pages.Add(Size(last));
        }
    }

    /// <summary>
    /// Only the media box's width and height are used; its origin is dropped.
    /// </summary>
    private static PdfPageSize Size(PdfPage page) =>
        new(page.MediaBox.Width, page.MediaBox.Height);
}
