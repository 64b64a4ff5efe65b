namespace Garrarix.Pdf.Merge;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Letters;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Security;

/// <summary>The working state of one merge: the output, the report, the names already taken, and the
/// context every record's resources are read through.</summary>
internal sealed class MergeRun
{
    /// <summary>
    /// A single read-only instance is shared by every manifest entry that has no fields.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> NoFields = new Dictionary<string, string>(StringComparer.Ordinal).AsReadOnly();
    readonly MergeTemplate _template;
    readonly MergeOutput _output;
    readonly IReadOnlyList<string> _required;
    readonly MergeContext _context;
    readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
    IReadOnlyList<MergeBundle> _plannedBundles = Array.Empty<MergeBundle>();
    string _group;
    bool _first = true;
    MergeRecord _firstRecord, _lastRecord;
    HashSet<string> _attachmentNames;
    Dictionary<string, int> _nextSuffix;
    Dictionary<string, string> _sharedFiles;
    Dictionary<string, string> _sharedNames; // the other way round, for forgetting a file no page references
    // Where each shared file's one copy lives, so a later page referring to it is never an error.
    Dictionary<string, PdfReference> _sharedCopies;
    int _sets;

    public MergeRun(MergeTemplate template, MergeOutput output, MergeOptions options, MergeReport report = null)
    {
        // A manifest field must not collide with one of the manifest's own columns.
        foreach (var name in options.ManifestFields)
        {
            if (MergeReport.IsManifestColumn(name))
                throw new ArgumentException($"The manifest field '{name}' would collide with the manifest's own '{name}' entry; rename it with a MergeField.", nameof(options));
        }

        // The password rules depend on whether output is combined. The check runs before any state
        // is set, so a rejected run leaves nothing behind.
        var check = options.Password?.Problem(output.IsCombined);
        if (check is not null)
            throw new ArgumentException(check, nameof(options));
        _template = template;
        _output = output;
        Options = options;
        Report = report ?? new MergeReport();
        Culture = options.Culture ?? CultureInfo.InvariantCulture;
        _required = RequiredFields(options).ToList();
        _context = new MergeContext(Culture, Report, options.Limits) { Combined = output.IsCombined };
        // Explicit options always win. For per-record output the template's own setting is never
        // used, while an explicit one is kept and warned about.
        PdfVt = options.PdfVt ?? (output.IsCombined ? template.VariableData : null);
        if (options.PdfVt is not null && !output.IsCombined)
            Report.AddWarning(default(int?), "PdfVt applies to combined output only; the documents are written as plain PDF.");
        // One font table for the whole run, while the output actually merges page by page: a plain
        // PDF file per record never sees the others, so its fonts must go nowhere.
        if (output is CombinedOutput && CombinedOutput.CanStream(this))
            _context.Fonts = new SharedFonts();
    }

    /// <summary>The shared font table of this run, or null when each document keeps its own: the
    /// single-file output reads it while it splices, the manifest once the run is over.</summary>
    internal SharedFonts SharedFonts => _context.Fonts;

    /// <summary>Forgets the shared font table, so the manifest's fonts come out of each document only.</summary>
    internal void StopSharingFonts() => _context.Fonts = null;

    /// <summary>What these options ask of the records.</summary>
    public MergeOptions Options { get; }

    /// <summary>The names of the template's own /Info fields that follow each record, fixed when the
    /// binding was read: they are taken from the collected properties below, nothing else.</summary>
    internal IReadOnlyList<string> BoundDocumentAttributes => _template.BoundDocumentAttributes;

    /// <summary>The conversion for combined output: the options' own, or the ones the template was
    /// produced with.</summary>
    public PdfXConversionOptions PdfVt { get; }

    /// <summary>What has happened in the run so far.</summary>
    public MergeReport Report { get; }

    /// <summary>The culture the values are formatted in.</summary>
    public CultureInfo Culture { get; }

    /// <summary>The names the records must have every one of, in order: the ones named on the fields, the
    /// ones named directly, and the ones the password needs, each once.</summary>
    public static IEnumerable<string> RequiredFields(MergeOptions options) =>
        options.Fields.Where(f => f.Required).Select(f => f.Name)
            .Concat(options.RequiredFields)
            .Concat(options.Password?.Fields() ?? Array.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>The save options for one record's document: the run's, with this record's encryption
    /// when there is one — a password is per recipient, so it cannot be one setting for the batch and
    /// the options are never changed themselves.</summary>
    public PdfDocumentSaveOptions SaveOptions(MergeRecord record)
    {
        // Without save options of its own, the run uses the optimized defaults.
        var options = Options.Save ?? PdfDocumentSaveOptions.Optimized;
        if (Options.Password is not { } password)
            return options;
        // A null record is replaced by an empty record numbered 0, so `Encryption` always receives
        // a record.
        var encryption = password.Encryption(record ?? new MergeRecord(Array.Empty<KeyValuePair<string, object>>(), 0), Culture);
        return options with { File = options.File with { Encryption = encryption } };
    }

    /// <summary>A record with every field mapped to its template name, formatted: the data source's
    /// columns keep their own names, and a template paying attention to the names it is bound to needs
    /// them, formatted exactly as each would have been in the body text. With no mapping there is
    /// nothing to do, and the record itself is what the records are.</summary>
    public static MergeRecord Map(MergeRecord record, MergeOptions options, CultureInfo culture)
    {
        if (options.Fields.Count == 0)
            return record;
        var mapped = record;
        foreach (var field in options.Fields)
        {
            var value = record.Get(field.Source ?? field.Name);
            string text;
            // A default applies when the value is missing or its text is blank; a value whose text
            // comes back null keeps itself, and with no default a blank value stays as it was.
            if (value is null || (text = MergeRecord.ToText(value, culture)) is not null && string.IsNullOrWhiteSpace(text))
                value = field.Default ?? value;
            if (field.Format is { } format && value is not null)
                value = MergeText.FormatValue(value, format, culture);
            // The source is always read from the incoming record, never from `mapped`, so one
            // field's name can reuse another field's source column without picking up that field's
            // formatted value.
            mapped = mapped.With(field.Name, value);
        }
        return mapped;
    }

    /// <summary>The record's own name, for the manifest, the skipped list, and the error messages.</summary>
    public static string Key(MergeRecord record, MergeOptions options)
    {
        // A key field that is present but empty yields the empty string, while the fallbacks below
        // accept only non-empty text.
        if (options.KeyField is { } field)
            return record.Text(field) ?? record.Number.ToString(CultureInfo.InvariantCulture);
        // The first of these columns with non-empty text wins, in this order.
        foreach (var candidate in new[] { "id", "key", "number" })
        {
            if (record.Text(candidate) is { Length: > 0 } found)
                return found;
        }
        return record.Number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The records in the order and for the positions the options ask for.</summary>
    public IEnumerable<MergeRecord> Prepare(IEnumerable<MergeRecord> records)
    {
        if (Options.Order is { } comparer)
        {
            // Sorting needs every record in memory, so the whole source is read before `Done` can
            // stop anything. Numbering happens first, so each number is the record's position in
            // the source, not in the sorted order.
            var sorted = records.Select((record, i) => Map(Numbered(record, i + 1), Options, Culture)).ToList();
            // A Deutsche Post software's sorting: the order is not one the records carry, but the one
            // the presort implies, with the record runs (the letters the review keeps together) moved
            // as one. A plain custom comparer sorts as it always did.
            if (comparer is DeutschePostOrder order)
            {
                var arranged = order.Arrange(sorted);
                sorted = arranged.Records.ToList();
                _plannedBundles = arranged.Bundles;
                Report.PlanBundles(arranged.Bundles);
                foreach (var warning in arranged.Warnings)
                    Report.AddWarning(warning.Number, warning.Message);
            }
            else
                sorted.Sort(comparer);
            var position = 0;
            foreach (var record in sorted)
            {
                // Here the position is the one in the sorted order. `Pick` still matches an Only
                // number against the record's own number first.
                if (Pick(record, ++position))
                    yield return record;
                if (Done(position))
                    break;
            }
            yield break;
        }
        var index = 0;
        foreach (var record in records)
        {
            // Records that are not picked are never mapped.
            if (Select(record, ++index) is { } chosen)
                yield return chosen;
            if (Done(index))
                break;
        }
    }

    /// <summary>The record for `position` when it is to be rendered, with the selection and mapping
    /// applied: null when it is not one of them.</summary>
    public MergeRecord Select(MergeRecord record, int position)
    {
        var numbered = Numbered(record, position);
        return Pick(numbered, position) ? Map(numbered, Options, Culture) : null;
    }

    /// <summary>Stop early when every record the count takes has been reached: the rest of the source
    /// need not even be read.</summary>
    public bool Done(int position) => Options.Take is { } take && Options.Only is null && position >= take;

    /// <summary>Nothing asks for the output to be shaped: each record is the template rendered as is.</summary>
    bool Plain => Options is { Save: null, Password: null, Title: null, Subject: null, Keywords: null, Attachments: null, Omr: null, InserterCode: null };

    /// <summary>Reads what a record's document needs from its source, off the thread doing the work.</summary>
    public ValueTask PrefetchAsync(MergeRecord record, CancellationToken cancellationToken) =>
        _template.PrefetchAsync(record, _context, cancellationToken);

    /// <summary>Renders one record and hands the document to the output.</summary>
    public void Render(MergeRecord record)
    {
        var key = Key(record, Options);
        // Missing fields are tolerated, so only the record that opts in can leave anything out.
        if (PdfMerge.Issue(record, _required, Options) is { } issue && Options.SkipIncomplete)
        {
            Report.Skip(record.Number, key, issue.ToString());
            return;
        }
        // Each record's document is encrypted with its own password, so each needs its own options.
        PdfDocumentSaveOptions perDocument = null;
        if (!_output.IsCombined)
        {
            // Only per-record output builds per-document options, so combined output never gets a
            // record's password here.
            try { perDocument = SaveOptions(record); }
            catch (MergePasswordException exception)
            {
                if (!Options.SkipFailed)
                    throw new MergeException($"Record {record.Number} ({key}) has no password: {exception.Message}", exception) { RecordNumber = record.Number };
                Report.Skip(record.Number, key, exception.Message);
                return;
            }
        }
        // A plain batch serialises each record on the thread already rendering it, so nothing holds a
        // document open beyond the write that uses it — which is what lets the records be rendered in
        // parallel. Anything else keeps the document: an extra page, the encryption, and the layers.
        RenderedFile perRecordFile = null;
        PdfDocument pdf = null;
        try
        {
            // `Plain` excludes Omr and InserterCode, so a record that takes this path never needed
            // `MarkSheets`. The path is also never taken for combined output.
            if (!_output.IsCombined && Plain)
                perRecordFile = _template.RenderFile(record, _context);
            pdf = perRecordFile is null ? _template.Render(record, _context) : null;
            // Seals count over each record's own sheets, in whatever order the records were rendered in.
            if (pdf is not null)
                MarkSheets(pdf);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            // The document exists here only when rendering succeeded and marking failed, and it
            // must be released before the record is skipped.
            pdf?.Dispose();
            if (!Options.SkipFailed)
                throw new MergeException($"Record {record.Number} ({key}) failed to render: {exception.Message}", exception) { RecordNumber = record.Number };
            Report.Skip(record.Number, key, exception.Message);
            return;
        }
        using (pdf)
        {
            // The record's own fonts, gathered for the manifest: an attachment added while it is
            // decorated below changes nothing of the text.
            if (pdf is not null)
            {
                (_output as CombinedOutput)?.Catalog.Observe(pdf, record.Number);
                Decorate(pdf, record);
            }
            // `StartsGroup` runs only for combined output with a separator, and only after the
            // skips above. Skipped records therefore never move the group.
            if (_output.IsCombined && Options.Separator is { } separator && StartsGroup(record))
            {
                // The divider is written before the record's own document and disposed right
                // after.
                using var divider = separator.Render(record, _context);
                _output.WriteExtra(divider, this);
            }
            // Exactly one of `perRecordFile` and `pdf` is set at this point.
            var pages = perRecordFile?.Pages ?? pdf.Pages.Count;
            string file = null;
            var fileBytes = default(ReadOnlyMemory<byte>);
            if (!_output.IsCombined)
            {
                // Names are unique without regard to case: "A.pdf" followed by "a.pdf" gives
                // "a-2.pdf". Only records that got past the skips take a name.
                file = UniqueName(MergeText.FileName(Options.FileName, record, Culture));
                // The per-document encryption takes effect here. Combined output gets no file
                // bytes.
                fileBytes = perRecordFile?.Pdf ?? pdf.ToArray(perDocument);
            }
            var document = new MergeDocument(record, key, file ?? string.Empty, pages, fileBytes);
            var written = _output.Write(document, pdf, this);
            if (!_output.IsCombined)
                Report.Pages += pages;
            var fields = NoFields;
            if (Options.ManifestFields.Count > 0)
            {
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var field in Options.ManifestFields)
                    values[field] = record.Text(field, Culture);
                fields = values;
            }
            // A presort run's own numbers, on the letters that belong to one: the Original sorting (or a
            // plan that found nothing to bundle) gets none, and neither does a letter the count above
            // does not cover. The values are put down as the record's own text, so a string never
            // turns into a number the invariant-culture parse the reader uses would not give back.
            if (Report.Bundles.Count > 0 && int.TryParse(record.Text("bundle"), NumberStyles.None, CultureInfo.InvariantCulture, out var bundled)
                && bundled >= 1 && bundled <= Report.Bundles.Count)
            {
                // Only letters that were actually written are counted here. `Complete` compares
                // these counts with the planned ones.
                Report.CountBundle(bundled);
                // A copy is made because `fields` may still be the shared read-only `NoFields`.
                var values = new Dictionary<string, string>(fields, StringComparer.Ordinal)
                {
                    ["bundle"] = record.Text("bundle"),
                };
                // The tray is the letter's only when the machine asked for one (a reply card asks for none).
                var tray = record.Text("tray");
                if (tray is not null)
                    values["tray"] = tray;
                fields = values;
            }
            // Only records that were written get an entry. Skipped ones are listed through
            // `Report.Skip`.
            Report.Add(new MergeManifestEntry(record.Number, key, file, written, pages, fields));
            // First and last are always records that were written; a skipped record never becomes
            // either.
            _firstRecord ??= record;
            _lastRecord = record;
        }
    }

    /// <summary>What the finished run has to put down after its last record: a warning for every bundle
    /// the skipped records left under the provider's minimum — the count below was recorded when the
    /// plan was made, on the letters the batch itself offered, which a skip can only have taken away.</summary>
    public void Complete()
    {
        // A run limited by Take or Only leaves bundles short by design, so only a full presort run
        // is checked.
        if (Options.Order is not DeutschePostOrder { } order || Options.Take is not null || Options.Only is not null)
            return;
        // The loop stops at the shorter of the written and planned bundle lists.
        for (var i = 0; i < Report.Bundles.Count && i < _plannedBundles.Count; i++)
        {
            var bundle = Report.Bundles[i];
            var minimum = bundle.Kind switch
            {
                MergeBundleKind.Postcode => order.Options.MinPostcodeBundle,
                MergeBundleKind.Region => order.Options.MinRegionBundle,
                _ => 0,
            };
            // A warning needs both conditions: skips shrank the bundle, and what is left is under
            // the minimum. Example: planned 50 with a minimum of 40 warns at 35 written and not at
            // 45. Kinds other than postcode and region have a minimum of 0 and never warn.
            if (bundle.Records < _plannedBundles[i].Records && bundle.Records < minimum)
                Report.AddWarning(default(int?), $"Bundle {bundle.Number} ({bundle.KindName} {bundle.Key}) has {bundle.Records} letter(s) after skipped records, below the minimum of {minimum}; run the batch again without the skipped records to re-bundle it.");
        }
    }

    /// <summary>Renders the summary cover out of the run's totals: the records, the pages, the skips,
    /// and the keys of the first and last record, through the run's own context.</summary>
    public PdfDocument RenderSummary(MergeTemplate cover)
    {
        // Number 0 marks the cover's record as unnumbered. "first" and "last" are null when no
        // record was written.
        var record = new MergeRecord(new KeyValuePair<string, object>[]
        {
            new("records", Report.Records),
            new("pages", Report.Pages),
            new("skipped", Report.Skipped.Count),
            new("first", _firstRecord is null ? null : Key(_firstRecord, Options)),
            new("last", _lastRecord is null ? null : Key(_lastRecord, Options)),
        }, 0);
        return cover.Render(record, _context);
    }

    /// <summary>Draws the optical marks and the inserter code the options ask for on every one of `pdf`'s
    /// pages, each in its own layer when its visibility asks for one.</summary>
    void MarkSheets(PdfDocument pdf)
    {
        var omr = Options.Omr;
        var code = Options.InserterCode;
        if (omr is null && code is null)
            return;
        // The set number is the run's own count of the documents marked so far.
        var set = _sets + 1;
        var total = pdf.Pages.Count;
        // Each layer is created once per document and shared by all of its pages; a visibility
        // that is neither print-only nor screen-only yields no layer.
        var markLayer = omr is null ? null : Layer(pdf, omr.Visibility, "OMR marks");
        var codeLayer = code is null ? null : Layer(pdf, code.Visibility, "Inserter code");
        for (var i = 0; i < total; i++)
        {
            var page = pdf.Pages[i];
            // The area the sheet's own content is drawn in, and the map from document space to that
            // drawn space: a rotated sheet's drawing direction is its own content's, so drawing the
            // mark into the displayed sheet needs the content square to the sheet as well.
            var (box, upright) = Upright(page.CropBox, page.Rotation);
            if (omr is not null)
            {
                // The run's duplex setting turns duplex on for both marks even when the mark's own
                // flag is off.
                var duplex = Options.Duplex || omr.Duplex;
                // The mark is drawn through `upright`, so its position is taken in the displayed
                // sheet's own axes whatever the page's rotation.
                Overlay(page, markLayer, canvas => omr.Draw(upright(canvas), box.Left, box.Top, box.Width, i + 1, total, duplex));
            }
            if (code is not null)
            {
                var duplex = Options.Duplex || code.Duplex;
                Overlay(page, codeLayer, canvas => code.Draw(upright(canvas), box, set, i + 1, total, duplex));
            }
        }
        _sets = set;
    }

    /// <summary>
    /// A positive number from the source is kept; only a zero or negative one is replaced by the
    /// position.
    /// </summary>
    static MergeRecord Numbered(MergeRecord record, int position) =>
        record.Number > 0 ? record : new MergeRecord(record, position);

    /// <summary>
    /// Zero marks a record the source did not number. Only such a record is matched by its position
    /// instead of its number.
    /// </summary>
    bool Pick(MergeRecord record, int position) => Options.Only is { } only ? record.Number == only || (record.Number == 0 && position == only) : true;

    /// <summary>Whether this record's separator field differs from the record's before it; the first
    /// record always starts a group.</summary>
    bool StartsGroup(MergeRecord record)
    {
        // With no separator field, every record gets its own separator.
        if (Options.SeparatorField is not { } field)
            return true;
        var value = record.Text(field, Culture) ?? string.Empty;
        // The comparison is ordinal and case-sensitive. A missing field counts as an empty value,
        // so it groups with empty values.
        var starts = _first || !string.Equals(value, _group, StringComparison.Ordinal);
        _first = false;
        _group = value;
        return starts;
    }

    /// <summary>Sets this document's /Info from the options' templates out of this record, and adds the
    /// record's attachments: to its own tree, or to the combined output's.</summary>
    private void Decorate(PdfDocument pdf, MergeRecord record)
    {
        // Set once, out of the record: adding an embedded file below must not change /ModDate, which
        // the archival profiles key their own rules to.
        if (Options.Title is not null || Options.Subject is not null || Options.Keywords is not null)
        {
            pdf.Info.Update(info =>
            {
                if (Options.Title is { } title) info.Title = MergeText.Format(title, record, Culture);
                if (Options.Subject is { } subject) info.Subject = MergeText.Format(subject, record, Culture);
                if (Options.Keywords is { } keywords) info.Keywords = MergeText.Format(keywords, record, Culture);
            });
        }
        if (Options.Attachments?.Invoke(record) is { } attachments)
        {
            var embedded = Dated(attachments, pdf, record);
            if (_output is CombinedOutput combined)
                combined.Attach(embedded.Select(a => Unique(a, Key(record, Options))).ToList(), this);
            else
                foreach (var attachment in embedded)
                    pdf.Attachments.Add(attachment);
        }
    }

    /// <summary>The attachments for one record's document, with every undated one given the document's
    /// own modification (or else creation) date when the document is PDF/A-3 or later, which needs a
    /// date on every embedded file.</summary>
    private IReadOnlyList<Attachment> Dated(IEnumerable<Attachment> attachments, PdfDocument pdf, MergeRecord record)
    {
        var list = attachments as IReadOnlyList<Attachment> ?? [.. attachments];
        var profile = PdfA.Detect(pdf.File);
        // Only the archival bases key embedded files to /ModDate (and only from the third), and only
        // when one of this record's attachments has none: every other record's document is untouched.
        if (profile is not { Part: >= 3 } || list.All(a => a.Modified is not null))
            return list;
        // The modification date is preferred over the creation date.
        if ((pdf.Info.Modified ?? pdf.Info.Created) is { } date)
        {
            return list.Select(a => a.Modified is not null ? a : new Attachment
            {
                Name = a.Name,
                Content = a.Content,
                MimeType = a.MimeType,
                Description = a.Description,
                Relationship = a.Relationship,
                Created = a.Created,
                Modified = date,
                Metadata = a.Metadata,
                Preset = a.Preset,
            }).ToList();
        }
        // Only the first undated attachment is named, and the list goes back undated.
        Report.AddWarning(record.Number, $"The attachment {list.First(a => a.Modified is null).Name} has no modification date, which {profile.Name} needs for every embedded file, and the record's document has no date to use; set Attachment.Modified.");
        return list;
    }

    /// <summary>`attachment` under a name no earlier one has, so a file every record carries (a catalogue
    /// of fonts, say) does not collide; the record's own key lands in the suffix.</summary>
    Attachment Unique(Attachment attachment, string key)
    {
        var names = AttachmentNames;
        if (names.Add(attachment.Name))
            return attachment;
        var extension = Path.GetExtension(attachment.Name);
        // A name with no extension keeps its whole name as the stem. Example: "report.pdf" with
        // key "A7" gives "report-A7.pdf", then "report-A7-2.pdf".
        var stem = attachment.Name[..^extension.Length];
        var name = $"{stem}-{key}{extension}";
        for (var suffix = 2; names.Contains(name); suffix++)
            name = FormattableString.Invariant($"{stem}-{key}-{suffix}{extension}");
        names.Add(name);
        return new Attachment
        {
            Name = name,
            Content = attachment.Content,
            MimeType = attachment.MimeType,
            Description = attachment.Description,
            Relationship = attachment.Relationship,
            Created = attachment.Created,
            Modified = attachment.Modified,
            Metadata = attachment.Metadata,
            Preset = attachment.Preset,
        };
    }

    /// <summary>
    /// Ordinal, so case-sensitive, unlike the output file names. Both `Unique` and
    /// `TakeAttachmentName` draw from this one set, so the two naming schemes never hand out the
    /// same name.
    /// </summary>
    HashSet<string> AttachmentNames => _attachmentNames ??= new HashSet<string>(StringComparer.Ordinal);

    /// <summary>A name no other shared file has yet: the first taker keeps it, a later record's file of
    /// the same name gets the next free numbered one — arrival order, since each record's file lands as
    /// that record's own pages are copied in.</summary>
    internal string TakeAttachmentName(string name)
    {
        var names = AttachmentNames;
        if (names.Add(name))
            return name;
        _nextSuffix ??= new Dictionary<string, int>(StringComparer.Ordinal);
        var extension = Path.GetExtension(name);
        var stem = name[..^extension.Length];
        // The next suffix is kept per original name, so each repeat resumes where the last one
        // ended. Example: "a.pdf" three times gives "a.pdf", "a-2.pdf", "a-3.pdf".
        var suffix = _nextSuffix.GetValueOrDefault(name, 2);
        while (true)
        {
            var candidate = FormattableString.Invariant($"{stem}-{suffix}{extension}");
            if (names.Add(candidate))
            {
                _nextSuffix[name] = suffix + 1;
                return candidate;
            }
            suffix++;
        }
    }

    /// <summary>The name a combined output's own copy of a record's file is declared under: its own name
    /// for a page's /AF, made unique once per distinct file — the first record carrying it keeps its
    /// name, every later one's identical copy is not declared at all (null) and shares the first one's.
    /// No identity (a record added by hand, in a test) counts as distinct from every other.</summary>
    internal string CombinedFileName(string key, string identity)
    {
        // A file without identity always gets a fresh name and is never shared.
        if (identity is null)
            return TakeAttachmentName(key);
        _sharedFiles ??= new Dictionary<string, string>(StringComparer.Ordinal);
        if (_sharedFiles.ContainsKey(identity))
            return null;
        var name = TakeAttachmentName(key);
        _sharedFiles[identity] = name;
        (_sharedNames ??= new Dictionary<string, string>(StringComparer.Ordinal))[name] = identity;
        return name;
    }

    /// <summary>Forgets the name (and the copy) a file declared under, so a page that has no attachment
    /// has no name under which one is meant — and no other page can share a copy that is not there.</summary>
    internal void ForgetCombinedFile(string name)
    {
        // The name itself stays taken in the attachment names, so a later file never reuses it.
        if (_sharedNames is not null && _sharedNames.Remove(name, out var identity))
        {
            _sharedFiles.Remove(identity);
            _sharedCopies?.Remove(identity);
        }
    }

    /// <summary>Remembers where a file's one copy was put, for the pages that come after the first one.</summary>
    internal void KeepSharedCopy(string identity, PdfReference copy)
    {
        if (_sharedFiles?.ContainsKey(identity) ?? false)
            (_sharedCopies ??= new Dictionary<string, PdfReference>(StringComparer.Ordinal)).TryAdd(identity, copy);
    }

    /// <summary>The copy remembered for `identity`, or null when this is its first page.</summary>
    internal PdfReference SharedCopy(string identity) =>
        _sharedCopies is not null && _sharedCopies.TryGetValue(identity, out var copy) ? copy : null;

    /// <summary>The files a record's document carries, read off its attachment tree before `Decorate`
    /// adds the ones that follow every record.</summary>
    internal static RecordFiles FilesOf(PdfDocument pdf) =>
        new(pdf.Attachments.ReadTree());

    string UniqueName(string name)
    {
        if (_names.Add(name))
            return name;
        var extension = Path.GetExtension(name);
        var stem = name[..^extension.Length];
        for (var suffix = 2; ; suffix++)
        {
            var candidate = FormattableString.Invariant($"{stem}-{suffix}{extension}");
            if (_names.Add(candidate))
                return candidate;
        }
    }

    /// <summary>The drawing area a sheet's own content is drawn in, and the map from document space
    /// into that drawn area: the page's crop box for an upright sheet, and that box turned a quarter,
    /// a half, or three quarters about the crop box's corner for a rotated one, whichever way the sheet
    /// is turned from its drawing.</summary>
    internal static (PdfRectangle Box, Func<PdfCanvas, PdfCanvas> Upright) Upright(PdfRectangle crop, int rotation)
    {
        var x = crop.Left;
        var y = crop.Bottom;
        var w = crop.Width;
        var h = crop.Height;
        // Example: a 612 x 792 crop at the origin turned 90 gives a 792 x 612 box, and the drawn
        // point (0, 0) lands on the crop's bottom-right corner (612, 0).
        return rotation switch
        {
            // The displayed sheet reads width x height (height runs across to the left); that square in
            // its own axes is what the content is drawn onto. The map is the swap-and-turn between
            // document axes and those axes at each quarter turn: a dimension swaps at a quarter turn.
            90 => (PdfRectangle.FromSize(0, 0, h, w), c => c.Transform(0, 1, -1, 0, x + w, y)),
            180 => (PdfRectangle.FromSize(0, 0, w, h), c => c.Transform(-1, 0, 0, -1, x + w, y + h)),
            270 => (PdfRectangle.FromSize(0, 0, h, w), c => c.Transform(0, -1, 1, 0, x, y + h)),
            _ => (crop, c => c),
        };
    }

    /// <summary>A page's layer, or null when the mark shows in every viewer and print as it has no layer to take part in.</summary>
    internal static PdfLayer Layer(PdfDocument pdf, Visibility visibility, string name) => visibility switch
    {
        Visibility.PrintOnly => pdf.Layers.Add(name, PdfLayerVisibility.PrintOnly, null),
        Visibility.ScreenOnly => pdf.Layers.Add(name, PdfLayerVisibility.ScreenOnly, null),
        _ => null,
    };

    /// <summary>Draws a sheet's own mark on a page: into the layer when it has one, over the page otherwise.</summary>
    internal static void Overlay(PdfPage page, PdfLayer layer, Action<PdfCanvas> draw)
    {
        if (layer is null)
            page.Overlay(draw);
        else
            page.Overlay(layer, draw);
    }
}
