using System.Collections.Concurrent;
using System.Globalization;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Merge;

/// <summary>Carries the first record's XMP metadata, language and output
/// intents over onto the combined catalog, and warns when later records
/// differ from it.</summary>
internal sealed class CombinedCatalog
{
    private const string DublinCore = "http://purl.org/dc/elements/1.1/";
    private const string PdfNs = "http://ns.adobe.com/pdf/1.3/";
    private const string PdfAidNs = "http://www.aiim.org/pdfa/ns/id/";
    private const string PdfUaNs = "http://www.aiim.org/pdfua/ns/id/";

    private static readonly PdfName OutputIntents = PdfName.Of("OutputIntents");
    private static readonly PdfName S = PdfName.Of("S");
    private static readonly PdfName OutputConditionIdentifier = PdfName.Of("OutputConditionIdentifier");
    private static readonly PdfName DestOutputProfile = PdfName.Of("DestOutputProfile");
    private static readonly PdfName Lang = PdfName.Of("Lang");

    /// <summary>
    /// Each entry's index lines up with _varying and Snapshot.Values. Field is matched against the
    /// run's bound document attributes, so CreatorTool maps to "creator" and dc:creator to
    /// "author".
    /// </summary>
    private static readonly (string NamespaceUri, string Property, string Field)[] Described =
    {
        (DublinCore, "title", "title"),
        (DublinCore, "description", "subject"),
        (DublinCore, "creator", "author"),
        (PdfNs, "Keywords", "keywords"),
        ("http://ns.adobe.com/xap/1.0/", "CreatorTool", "creator")
    };

    /// <summary>
    /// Observe fills _pending and Written consumes it, so the two calls must alternate. A second
    /// Observe before Written replaces the earlier snapshot.
    /// </summary>
    private Snapshot? _first;
    private Snapshot? _pending;
    private bool _warnedIntents;
    private bool _warnedConformance;
    private bool _mixedLang;
    private readonly bool[] _varying = new bool[Described.Length];

    /// <summary>Whether no record has been written yet, so the next
    /// record's catalog is the one carried over.</summary>
    public bool CarryNext => _first is null;

    /// <summary>The combined catalog's natural language; <see langword="null"/>
    /// where the records disagree on a set value, which is then left absent.</summary>
    public string? Language => _mixedLang ? null : _first?.Lang;

    /// <summary>The first record's conformance claim, such as PDF/A or PDF/UA.</summary>
    public string? Conformance => (_first ?? _pending)?.Conformance;

    /// <summary>The first record's PDF/A part.</summary>
    public int? PdfAPart => (_first ?? _pending)?.PdfAPart;

    /// <summary>The first record's PDF/UA part.</summary>
    public int? PdfUaPart => (_first ?? _pending)?.PdfUaPart;

    /// <summary>
    /// Only records the catalog's values. Nothing is compared or carried over until Written.
    /// </summary>
    public void Observe(PdfDocument pdf, int record)
    {
        PdfDictionary catalog = pdf.File.Catalog;
        var metadata = (catalog.Get(PdfName.Metadata)?.Resolve() as PdfStream)?.ReadDecoded();
        var language = (catalog.Get(Lang)?.Resolve() as PdfString)?.ToText();
        Intent[]? intents = Intents(catalog);
        // A stream identical to the first record's reuses its parsed values.
        if (_first is { Xmp: { } firstXmp } first
            && metadata is not null
            && metadata.AsSpan().SequenceEqual(firstXmp))
        {
            // Language and intents sit outside the XMP stream, so they are read afresh even when
            // the parsed values are reused.
            _pending = first with { Record = record, Lang = language, Intents = intents };
            return;
        }
        // An unparsable stream leaves the described fields unset.
        XmpEditor? editor = metadata is null ? null : XmpEditor.TryParse(metadata);
        var values = new string[Described.Length];
        for (int i = 0; i < Described.Length; i++)
        {
            values[i] = editor?.Get(Described[i].NamespaceUri, Described[i].Property, true);
        }
        // Parts parse with NumberStyles.None after trimming, so only plain digits count: " 2"
        // gives 2, while "+2" or "2a" give null. Xmp is stored only when it parsed, which is what
        // makes Xmp() return null for an unparsable first stream.
        _pending = new Snapshot(
            record,
            editor is null ? null : metadata,
            ConformanceOf(editor),
            int.TryParse(editor?.Get(PdfAidNs, "part", false)?.Trim(),
                NumberStyles.None, CultureInfo.InvariantCulture, out int part) ? part : null,
            int.TryParse(editor?.Get(PdfUaNs, "part", false)?.Trim(),
                NumberStyles.None, CultureInfo.InvariantCulture, out int uaPart) ? uaPart : null,
            values,
            language,
            intents);
    }

    /// <summary>The observed record has been written. The first record's
    /// snapshot becomes the one carried over; later records are compared
    /// with it and differences are reported once each.</summary>
    public void Written(MergeRun run)
    {
        Snapshot? snapshot = _pending;
        if (snapshot is null)
        {
            return;
        }
        _pending = null;
        Snapshot? first = _first;
        if (first is null)
        {
            // Only the first record's profiles are copied, because later records are compared
            // against them after the first document's streams are released.
            foreach (Intent intent in snapshot.Intents ?? Array.Empty<Intent>())
            {
                intent.Keep();
            }
            _first = snapshot;
            return;
        }
        // The flag sticks. Any difference, including a record with /Lang against one without,
        // keeps Language null for the rest of the run.
        _mixedLang |= !string.Equals(snapshot.Lang, first.Lang, StringComparison.Ordinal);
        for (int i = 0; i < Described.Length; i++)
        {
            _varying[i] |= !string.Equals(snapshot.Values[i], first.Values[i], StringComparison.Ordinal);
        }
        // Each kind of difference is warned about once, at the first record that shows it.
        if (!_warnedIntents && !SameIntents(snapshot.Intents, first.Intents))
        {
            _warnedIntents = true;
            run.Report.AddWarning(snapshot.Record,
                "The record has other output intents than the first record; the combined PDF carries the first record's output intents.");
        }
        if (!_warnedConformance
            && !string.Equals(snapshot.Conformance, first.Conformance, StringComparison.Ordinal))
        {
            _warnedConformance = true;
            run.Report.AddWarning(snapshot.Record,
                $"The record claims another conformance ({snapshot.Conformance ?? "none"}) than the first record ({first.Conformance ?? "none"}); the combined PDF carries the first record's XMP metadata.");
        }
    }

    /// <summary>The combined XMP metadata: the first record's, with the
    /// fields that vary between records or are bound to record fields
    /// removed, and the given title, subject and keywords set. Returns
    /// <see langword="null"/> when the first record has no parsable
    /// metadata.</summary>
    public (byte[] Xmp, string? Title, PdfDictionary Metadata)? Xmp(
        MergeRun run, string? title, string? subject, string? keywords)
    {
        if (_first is not { Xmp: { } source } snapshot
            || XmpEditor.TryParse(source) is not { } editor)
        {
            return null;
        }
        IReadOnlyList<string> bound = run.BoundDocumentAttributes;
        for (int i = 0; i < Described.Length; i++)
        {
            // A field that differed between any two records, or is filled from record fields, is
            // cleared so the combined metadata does not claim one record's value.
            if (_varying[i] || bound.Contains(Described[i].Field, StringComparer.Ordinal))
            {
                editor.Set(Described[i].NamespaceUri, "x", Described[i].Property, null, XmpEditor.Kind.Simple);
            }
        }
        if (title is not null)
        {
            editor.Set(DublinCore, "dc", "title",
                XmpEditor.Sanitize(title), XmpEditor.Kind.LangAlt);
        }
        if (subject is not null)
        {
            editor.Set(DublinCore, "dc", "description",
                XmpEditor.Sanitize(subject), XmpEditor.Kind.LangAlt);
        }
        if (keywords is not null)
        {
            editor.Set(PdfNs, "pdf", "Keywords",
                XmpEditor.Sanitize(keywords), XmpEditor.Kind.Simple);
        }
        // Falls back to the first record's title left after clearing; a varying or bound title
        // without an explicit one leaves this null.
        string? documentTitle = title ?? editor.Get(DublinCore, "title", false);
        if (documentTitle is null
            && (snapshot.Conformance?.Contains("PDF/UA", StringComparison.Ordinal) ?? false))
        {
            run.Report.AddWarning(null,
                "PDF/UA needs a document title, and the template fills its title from record fields; set MergeOptions.Title to a value without placeholders to give the combined PDF one.");
        }
        PdfDictionary metadata = new()
        {
            { PdfName.Type, PdfName.Metadata },
            { PdfName.Subtype, PdfName.Of("XML") }
        };
        byte[] xmp = editor.ToArray();
        return (xmp, documentTitle, metadata);
    }

    private static string? ConformanceOf(XmpEditor? editor)
    {
        if (editor is null)
        {
            return null;
        }
        var parts = new List<string>(2);
        string? a = editor.Get(PdfAidNs, "part", false)?.Trim();
        if (!string.IsNullOrEmpty(a))
        {
            // Part "2" with conformance "B" gives "PDF/A-2b"; a missing conformance gives
            // "PDF/A-2".
            parts.Add("PDF/A-" + a + editor.Get(PdfAidNs, "conformance", false)?.Trim().ToLowerInvariant());
        }
        string? ua = editor.Get(PdfUaNs, "part", false)?.Trim();
        if (!string.IsNullOrEmpty(ua))
        {
            parts.Add("PDF/UA-" + ua);
        }
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    private static Intent[]? Intents(PdfDictionary catalog)
    {
        // An empty array is treated like an absent one, so the two compare as equal in
        // SameIntents.
        if (catalog.Get(OutputIntents)?.Resolve() is not PdfArray { Count: > 0 } array)
        {
            return null;
        }
        var output = new List<Intent>(array.Count);
        foreach (PdfObject item in array)
        {
            // Entries that are not dictionaries are dropped, so the comparison works on the
            // remaining entries only.
            if (item.Resolve() is not PdfDictionary dict)
            {
                continue;
            }
            output.Add(new Intent(
                dict.GetName(S)?.ToString(),
                (dict.Get(OutputConditionIdentifier)?.Resolve() as PdfString)?.ToText(),
                dict.Get(DestOutputProfile)?.Resolve() as PdfStream));
        }
        return output.ToArray();
    }

    /// <summary>
    /// Compared in order: the same intents listed in another order count as different. Null equals
    /// only null.
    /// </summary>
    private static bool SameIntents(Intent[]? record, Intent[]? first)
    {
        if (record is null || first is null)
        {
            return record is null && first is null;
        }
        if (record.Length != first.Length)
        {
            return false;
        }
        for (int i = 0; i < record.Length; i++)
        {
            if (!string.Equals(record[i].Subtype, first[i].Subtype, StringComparison.Ordinal)
                || !string.Equals(record[i].Condition, first[i].Condition, StringComparison.Ordinal)
                || !record[i].SameProfile(first[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>What one record's catalog contributes to the combined one.</summary>
    private sealed record Snapshot(
        int Record,
        byte[]? Xmp,
        string? Conformance,
        int? PdfAPart,
        int? PdfUaPart,
        string?[] Values,
        string? Lang,
        Intent[]? Intents);

    /// <summary>One of a record's OutputIntents entries.</summary>
    private sealed class Intent
    {
        private PdfStream? _profile;
        private byte[]? _raw;
        private byte[]? _decoded;

        public Intent(string? subtype, string? condition, PdfStream? profile)
        {
            _profile = profile;
            Subtype = subtype;
            Condition = condition;
        }

        /// <summary>
        /// Gets the subtype name from the output intent.
        /// </summary>
        public string? Subtype { get; }

        /// <summary>
        /// Gets the output condition identifier.
        /// </summary>
        public string? Condition { get; }

        /// <summary>
        /// Copies the profile's raw and decoded bytes and releases the stream.
        /// </summary>
        public void Keep()
        {
            var profile = _profile;
            if (profile is null)
            {
                return;
            }
            _raw = profile.RawData.ToArray();
            _decoded = profile.ReadDecoded();
            _profile = null;
        }

        /// <summary>
        /// Checks if the intent's profile is the same as the first's.
        /// </summary>
        /// <param name="first">The first output intent.</param>
        public bool SameProfile(Intent first)
        {
            // first._raw is set only by Keep, so first must already have been kept. A first
            // without a profile matches only a record without one.
            if (_profile is null || first._raw is null)
            {
                return _profile is null && first._raw is null;
            }
            // Raw bytes are compared first. Comparing the decoded bytes as well lets the same
            // profile stored under another filter still match.
            return _profile.RawData.Span.SequenceEqual(first._raw)
                || _profile.ReadDecoded().AsSpan().SequenceEqual(first._decoded);
        }
    }
}
