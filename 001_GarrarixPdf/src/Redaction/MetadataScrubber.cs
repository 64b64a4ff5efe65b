using System.Text.RegularExpressions;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Redaction;

/// <summary>
/// Removes the given terms from a document's metadata: document Info strings, XMP packets,
/// outline titles, annotation texts and the alternate or actual text of the logical structure tree.
/// </summary>
/// <remarks>
/// Text that survives only inside a drawn glyph run — a border of stamped recipient data
/// — is not in this metadata and is declared out of scope.
/// </remarks>
internal static class MetadataScrubber
{
    /// <summary>
    /// After whitespace is collapsed, shorter terms are dropped and remove nothing.
    /// </summary>
    private const int MinTermLength = 3;
    internal const int ShortTermLength = 5;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);
    private static readonly PdfName[] AnnotationKeys = [PdfName.Of("Contents"), PdfName.Of("T"), PdfName.Of("Subj"), PdfName.Of("RC")];
    private static readonly PdfName[] StructureKeys = [PdfName.Of("Alt"), PdfName.Of("ActualText"), PdfName.Of("E"), PdfName.Of("T")];
    private static readonly PdfName TitleKey = PdfName.Of("Title");
    private static readonly PdfName FirstKey = PdfName.Of("First");
    private static readonly PdfName NextKey = PdfName.Of("Next");
    private static readonly PdfName OutlinesKey = PdfName.Of("Outlines");
    private const int MaxDepth = 256;

    /// <summary>XMP packets examined before the rest are removed unchecked.</summary>
    internal const int MaxXmpStreamsChecked = 1000;

    private static readonly PdfName StructTreeRootKey = PdfName.Of("StructTreeRoot");
    private static readonly PdfName KKey = PdfName.Of("K");

    /// <summary>
    /// Returns the number of strings changed plus the number of XMP packets removed.
    /// </summary>
    public static int Scrub(PdfDocument document, IEnumerable<string> terms)
    {
        // Whitespace runs collapse to single spaces, so "red  \t fox " becomes "red fox". Pattern
        // then lets each space match any whitespace.
        var patterns = terms
            .Select(t => string.Join(' ', t.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)))
            .Where(t => t.Length >= MinTermLength)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(t => t.Length)
            .Select(t => new Regex(Pattern(t), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Timeout))
            .ToList();
        if (patterns.Count == 0)
            return 0;

        var removed = 0;

        // Every string in the Info dictionary.
        if (document.File.Trailer.Get(PdfName.Info) is PdfDictionary info)
            removed += ScrubEntries(info, info.Keys.ToList(), patterns);

        var catalog = document.File.Catalog;
        // Pending objects are written first so the search below sees them.
        document.Commit();
        // In a windowed file the candidates are found by searching its text for the name.
        var scanned = 0;
        foreach (var holder in DictionariesThatMayHoldMetadata(document.File))
            if (holder.Get(PdfName.Metadata) is PdfStream packet)
            {
                // Packets past the cap are removed unchecked; a packet that mentions a term or
                // cannot be decoded is removed whole.
                if (++scanned > MaxXmpStreamsChecked || ContainsAny(Decode(packet), patterns))
                {
                    holder.Remove(PdfName.Metadata);
                    removed++;
                }
            }

        removed += ScrubOutline(catalog.GetDictionary(OutlinesKey)?.Get(FirstKey) as PdfDictionary, patterns);

        foreach (var page in document.Pages)
            foreach (var annotation in page.Annotations)
                removed += ScrubEntries(annotation.Dictionary, AnnotationKeys, patterns);

        var structureRoot = catalog.GetDictionary(StructTreeRootKey);
        if (structureRoot != null)
            removed += ScrubStructure(structureRoot.Get(KKey), patterns,
                new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance), 0);
        return removed;
    }

    /// <summary>
    /// The dictionaries that may carry a /Metadata stream; in a windowed file only the objects
    /// whose text mentions the name.
    /// </summary>
    internal static List<PdfDictionary> DictionariesThatMayHoldMetadata(PdfFile file)
    {
        var windowed = file.IsWindowed ? PdfNameLocator.ObjectsMentioning(file, "Metadata") : null;
        return windowed != null ? PdfSanitizer.Dictionaries(file, windowed) : PdfSanitizer.AllDictionaries(file);
    }

    /// <summary>
    /// The regular expression for a term. Words may be separated by any whitespace, and a short
    /// term only matches as a whole word, so it does not strip the inside of longer words.
    /// </summary>
    internal static string Pattern(string term)
    {
        // For example, "red fox" becomes red\s+fox. Regex.Escape keeps characters such as '.'
        // literal.
        var body = string.Join(@"\s+", term.Split(' ').Select(Regex.Escape));
        // Terms of six or more characters match anywhere, including inside longer words.
        if (term.Length > ShortTermLength)
            return body;

        // Boundaries are added only on a side that starts or ends with a letter or digit. For
        // example, "fox" gets lookarounds on both sides, so "foxes" is untouched.
        var letter = char.IsLetterOrDigit(term[0]) ? @"(?<![\p{L}\p{N}_])" : string.Empty;
        var trailingLetter = char.IsLetterOrDigit(term[^1]) ? @"(?![\p{L}\p{N}_])" : string.Empty;
        return letter + body + trailingLetter;
    }

    private static string Decode(PdfStream stream)
    {
        try
        {
            return Normalize(System.Text.Encoding.UTF8.GetString(stream.ReadDecoded()));
        }
        catch (Exception ex) when (ex is FormatException or System.IO.InvalidDataException or NotSupportedException)
        {
            // A NUL sentinel marks a packet that could not be decoded. ContainsAny counts it as a
            // match, so the packet is removed.
            return "\0";
        }
    }

    private static string Normalize(string text) =>
        string.Join(' ', text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    private static bool ContainsAny(string text, List<Regex> patterns)
    {
        try
        {
            return text == "\0" || patterns.Exists(p => p.IsMatch(text));
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout counts as a match, so a packet that cannot be checked within two seconds
            // is removed.
            return true;
        }
    }

    /// <summary>Removes every match from the string entries under the given keys and counts the entries changed.</summary>
    private static int ScrubEntries(PdfDictionary dictionary, IEnumerable<PdfName> keys, List<Regex> patterns)
    {
        var removed = 0;
        foreach (var key in keys)
        {
            if (dictionary.Get(key) is not PdfString value)
                continue;
            var original = value.ToText();
            var scrubbed = original;
            foreach (var pattern in patterns)
                scrubbed = pattern.Replace(scrubbed, string.Empty);
            // Unchanged strings keep their original encoding. Only changed entries are rewritten
            // and counted, once per entry however many matches it had.
            if (scrubbed.Equals(original, StringComparison.Ordinal))
                continue;
            // Trimming drops the spaces left by a removed leading or trailing term. Inner gaps
            // stay.
            dictionary[key] = new PdfString(scrubbed.Trim());
            removed++;
        }
        return removed;
    }

    private static int ScrubOutline(PdfDictionary? item, List<Regex> patterns)
    {
        var removed = 0;
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<PdfDictionary>();
        if (item != null)
            stack.Push(item);
        // The seen set stops /Next or /First cycles, and the cap of 100,000 nodes bounds a huge or
        // malformed outline.
        while (stack.Count > 0 && seen.Count < MaxXmpStreamsChecked * 100)
        {
            var node = stack.Pop();
            if (!seen.Add(node))
                continue;
            removed += ScrubEntries(node, [TitleKey], patterns);
            // Siblings follow /Next and children start at /First.
            if (node.Get(NextKey) is PdfDictionary next)
                stack.Push(next);
            if (node.Get(FirstKey) is PdfDictionary child)
                stack.Push(child);
        }
        return removed;
    }

    private static int ScrubStructure(PdfObject? kids, List<Regex> patterns,
        HashSet<PdfDictionary> seen, int depth)
    {
        // The depth cap bounds recursion through nested /K arrays. Elements reached twice are
        // skipped through the seen set.
        if (depth > MaxDepth)
            return 0;
        switch (kids?.Resolve())
        {
            case PdfArray array:
            {
                var removed = 0;
                for (var i = 0; i < array.Count; i++)
                    removed += ScrubStructure(array.Get(i), patterns, seen, depth + 1);
                return removed;
            }
            case PdfDictionary element:
                if (!seen.Add(element))
                    return 0;
                return ScrubEntries(element, StructureKeys, patterns)
                    + ScrubStructure(element.Get(KKey), patterns, seen, depth + 1);
        }
        return 0;
    }
}
