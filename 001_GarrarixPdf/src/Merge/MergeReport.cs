using System.IO;
using System.Text.Json;
using Garrarix.Pdf.Conformance;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// What a mail merge did: the documents it wrote (its manifest), the records it left out and why, the
/// warnings, the bundles of a presorted run and, for PDF/VT output, the check of the written file.
/// </summary>
public sealed class MergeReport
{
    /// <summary>The columns every manifest entry has of its own, which a manifest field must not take.</summary>
    private static readonly string[] ManifestColumns = ["number", "key", "file", "firstPage", "pages"];

    private readonly List<MergeManifestEntry> _entries = [];
    private readonly List<MergeSkippedRecord> _skipped = [];
    private readonly List<MergeWarning> _warnings = [];
    private readonly List<MergeBundle> _bundles = [];

    /// <summary>The documents written, one a record, in the order they were written.</summary>
    public IReadOnlyList<MergeManifestEntry> Manifest => _entries;

    /// <summary>The number of records written.</summary>
    public int Records => _entries.Count;

    /// <summary>The number of pages written.</summary>
    public int Pages { get; internal set; }

    /// <summary>The records left out.</summary>
    public IReadOnlyList<MergeSkippedRecord> Skipped => _skipped;

    /// <summary>The problems the merge carried on past.</summary>
    public IReadOnlyList<MergeWarning> Warnings => _warnings;

    /// <summary>The bundles of a presorted run, with the letters written into each.</summary>
    public IReadOnlyList<MergeBundle> Bundles => _bundles;

    /// <summary>The check of the written PDF/VT file; <see langword="null"/> for other output.</summary>
    public ValidationReport? Conformance { get; internal set; }

    /// <summary>Whether <paramref name="name"/> is one of the manifest's own columns.</summary>
    internal static bool IsManifestColumn(string name) => ManifestColumns.Contains(name, StringComparer.Ordinal);

    internal void Add(MergeManifestEntry entry) => _entries.Add(entry);

    internal void Skip(int number, string key, string reason) => _skipped.Add(new MergeSkippedRecord(number, key, reason));

    internal void AddWarning(int? number, string message) => _warnings.Add(new MergeWarning(number, message));

    /// <summary>
    /// A warning about the template rather than the record: given once, with the first record's number, and
    /// counted for every record that meets it again.
    /// </summary>
    internal void AddRunWarning(int number, string message)
    {
        var at = _warnings.FindIndex(warning => warning.Message == message);
        if (at < 0)
            _warnings.Add(new MergeWarning(number, message));
        else
            _warnings[at] = _warnings[at] with { Records = _warnings[at].Records + 1 };
    }

    /// <summary>Takes the bundles a presort planned, each with no letter written yet.</summary>
    internal void PlanBundles(IReadOnlyList<MergeBundle> bundles)
    {
        _bundles.Clear();
        _bundles.AddRange(bundles.Select(bundle => bundle with { Records = 0 }));
    }

    /// <summary>Counts one letter written into bundle <paramref name="number"/> (from 1).</summary>
    internal void CountBundle(int number) =>
        _bundles[number - 1] = _bundles[number - 1] with { Records = _bundles[number - 1].Records + 1 };

    /// <summary>Moves the first page of every document written so far back by <paramref name="pages"/>, for
    /// pages put in front of them.</summary>
    internal void ShiftPages(int pages)
    {
        for (var i = 0; i < _entries.Count; i++)
            _entries[i] = _entries[i] with { FirstPage = _entries[i].FirstPage + pages };
    }

    /// <summary>Writes the manifest as JSON: the totals, the documents with their fields, the records left
    /// out and the warnings.</summary>
    internal void WriteManifestJson(Stream output)
    {
        using var json = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true });
        json.WriteStartObject();
        json.WriteNumber("records", Records);
        json.WriteNumber("pages", Pages);
        json.WriteStartArray("documents");
        foreach (var entry in _entries)
        {
            json.WriteStartObject();
            json.WriteNumber("number", entry.Number);
            json.WriteString("key", entry.Key);
            json.WriteString("file", entry.FileName);
            json.WriteNumber("firstPage", entry.FirstPage);
            json.WriteNumber("pages", entry.PageCount);
            foreach (var (name, value) in entry.Fields)
                json.WriteString(name, value);
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteStartArray("skipped");
        foreach (var skipped in _skipped)
        {
            json.WriteStartObject();
            json.WriteNumber("number", skipped.Number);
            json.WriteString("key", skipped.Key);
            json.WriteString("reason", skipped.Reason);
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteStartArray("warnings");
        foreach (var warning in _warnings)
        {
            json.WriteStartObject();
            if (warning.Number is { } number)
                json.WriteNumber("number", number);
            json.WriteString("message", warning.Message);
            json.WriteNumber("records", warning.Records);
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteEndObject();
    }
}
