/*
 * Keeps a tagged page's structure tree consistent when replacement text is drawn in new
 * marked-content sequences. For builds a per-page allocator whose MCIDs start above both the
 * highest MCID in use and the length of the page's parent-tree array. TryBegin takes the next
 * MCID, records the original's structure element as its parent, links the element to it, and opens
 * the sequence on the canvas. Separately, CollectAlternates gathers original-to-replacement pairs
 * for the original's element and every ancestor. ApplyAlternates then rewrites the ActualText, Alt
 * and E strings of those elements with them.
 */
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Cos = Garrarix.Pdf.Conformance.Cos;

namespace Garrarix.Pdf.Redaction;

internal sealed class ReplacementTagging
{
    private static readonly PdfName SpanTag = PdfName.Of("Span");
    private static readonly PdfName ExpansionKey = PdfName.Of("E");
    private readonly PdfPage _page;
    private readonly PdfArray _parents;
    private int _next;

    /// <summary>
    /// This is the upper bound for allocated MCIDs; For and TryBegin refuse to go past it.
    /// </summary>
    internal const int MaxMcid = 1_048_576;
    /// <summary>
    /// This is the largest run of null placeholders For accepts between the parents array's end and
    /// the first new MCID.
    /// </summary>
    internal const int MaxGap = 1024;
    /// <summary>
    /// This bounds the walk up the P chain in CollectAlternates.
    /// </summary>
    private const int MaxAncestors = 64;

    private ReplacementTagging(PdfPage page, PdfArray parents, int next)
    {
        _page = page;
        _parents = parents;
        _next = next;
    }

    public static ReplacementTagging? For(PdfPage page, int highestMcid)
    {
        // A page gets no tagging when it has no StructParents number, the catalog has no parent
        // tree, the number has no entry, or the entry is not an array.
        if (page.Dictionary.Get(Cos.StructParents) is not PdfInteger key
            || page.Document.File.Catalog.GetDictionary(Cos.StructTreeRoot)?.GetDictionary(Cos.ParentTree) is not { } tree
            || !PdfNameTree.ReadNumbers(tree).TryGetValue(key.Value, out PdfObject? value)
            || value.Resolve() is not PdfArray parents)
        {
            return null;
        }

        // For example, a highest MCID of 7 with 5 entries gives next 8 and a gap of 3, while a
        // highest of 2 with 10 entries gives next 10. A highest of -1 starts at the array length.
        int next = Math.Max(Math.Min(highestMcid, MaxMcid) + 1, parents.Count);
        return next <= MaxMcid && next - parents.Count <= MaxGap ? new ReplacementTagging(page, parents, next) : null;
    }

    public bool TryBegin(PdfCanvas canvas, int originalMcid)
    {
        // Fails when the original MCID has no slot in the parents array or the allocator has run
        // out.
        if (originalMcid < 0 || originalMcid >= _parents.Count || _next > MaxMcid)
        {
            return false;
        }

        PdfObject element = _parents[originalMcid];
        // The parent must be a dictionary with an S name, and that name becomes the new sequence's
        // tag.
        if (element.Resolve() is not PdfDictionary parent || parent.GetName(Cos.S) is null)
        {
            return false;
        }

        int mcid = _next++;
        // Nulls pad the array so that the new MCID's index equals the MCID itself.
        while (_parents.Count < mcid)
        {
            _parents.Add(PdfNull.Instance);
        }

        _parents.Add(element);
        AddReference(parent, originalMcid, mcid);
        canvas.BeginMarkedContent(parent.GetName(Cos.S) ?? SpanTag, mcid);
        return true;
    }

    private void AddReference(PdfDictionary element, int originalMcid, int mcid)
    {
        // An element whose Pg is this page takes a bare integer MCID. Otherwise it takes a
        // marked-content reference dictionary that names this page.
        bool elementOnPage = ReferenceEquals(element.Get(Cos.Pg), _page.Dictionary);
        PdfObject reference = elementOnPage
            ? new PdfInteger(mcid)
            : new PdfDictionary
            {
                [PdfName.Type] = Cos.MCR,
                [Cos.Pg] = _page.Reference,
                [Cos.MCID] = new PdfInteger(mcid),
            };
        // K can be absent, an array or a single kid. In an array, the reference goes right after
        // the last kid that refers to the original MCID, or at the end if none does. A single kid
        // is wrapped into an array together with the new reference.
        if (element.Get(Cos.K) is not { } kids)
        {
            element[Cos.K] = reference;
        }
        else if (kids is PdfArray array)
        {
            int after = -1;
            for (int index = 0; index < array.Count; index++)
            {
                if (RefersTo(array.Get(index), originalMcid, elementOnPage))
                {
                    after = index;
                }
            }

            if (after >= 0)
            {
                array.Insert(after + 1, reference);
            }
            else
            {
                array.Add(reference);
            }
        }
        else
        {
            element[Cos.K] = new PdfArray([element[Cos.K], reference]);
        }
    }

    public static void CollectAlternates(
        PdfPage page,
        int mcid,
        string original,
        string replacement,
        Dictionary<PdfDictionary, Dictionary<string, string>> pending)
    {
        if (mcid < 0
            || original.Length == 0
            || page.Dictionary.Get(Cos.StructParents) is not PdfInteger key
            || page.Document.File.Catalog.GetDictionary(Cos.StructTreeRoot)?.GetDictionary(Cos.ParentTree) is not { } tree
            || !PdfNameTree.ReadNumbers(tree).TryGetValue(key.Value, out PdfObject? value)
            || value.Resolve() is not PdfArray parents
            || mcid >= parents.Count)
        {
            return;
        }

        PdfDictionary? element = parents[mcid].Resolve() as PdfDictionary;
        // Identity tracking stops the walk if the P chain loops back to an element already
        // visited.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (int depth = 0; element is not null && depth < MaxAncestors && seen.Add(element); depth++)
        {
            // The walk stops at the structure tree root, which is not an element.
            if (element.GetName(PdfName.Type) is { } type && type.Equals(Cos.StructTreeRoot))
            {
                break;
            }

            if (!pending.TryGetValue(element, out Dictionary<string, string>? aliases))
            {
                aliases = new Dictionary<string, string>(StringComparer.Ordinal);
                pending.Add(element, aliases);
            }

            // TryAdd keeps the first replacement recorded for a given original on each element.
            aliases.TryAdd(original, replacement);
            element = element.Get(Cos.P)?.Resolve() as PdfDictionary;
        }
    }

    public static int ApplyAlternates(Dictionary<PdfDictionary, Dictionary<string, string>> pending)
    {
        int changed = 0;
        foreach ((PdfDictionary element, Dictionary<string, string> aliases) in pending)
        {
            ReadOnlySpan<PdfName> keys = [Cos.ActualText, Cos.Alt, ExpansionKey];
            foreach (PdfName key in keys)
            {
                if (element.Get(key) is not PdfString text
                    || ReplaceAll(text.ToText(), aliases) is not { } replaced)
                {
                    continue;
                }

                element[key] = new PdfString(replaced);
                // This counts each rewritten key, not each element, so one element can add up to
                // three.
                changed++;
            }
        }

        return changed;
    }

    /// <summary>
    /// Replaces keys left to right without overlap, taking the longest key that matches at each
    /// position. It returns null when nothing matched, so unchanged strings are left alone. For
    /// example, the map ab to X and abc to Y turns zabcd into zYd.
    /// </summary>
    internal static string? ReplaceAll(string text, Dictionary<string, string> map)
    {
        System.Text.StringBuilder? result = null;
        int cursor = 0;
        int copied = 0;
        while (cursor < text.Length)
        {
            string? match = null;
            foreach (string key in map.Keys)
            {
                // A key no longer than the current match cannot improve on it, so it is skipped.
                if (match is not null && key.Length <= match.Length)
                {
                    continue;
                }

                if (cursor + key.Length <= text.Length
                    && string.CompareOrdinal(text, cursor, key, 0, key.Length) == 0)
                {
                    match = key;
                }
            }

            if (match is null)
            {
                cursor++;
                continue;
            }

            result ??= new System.Text.StringBuilder(text.Length);
            result.Append(text, copied, cursor - copied).Append(map[match]);
            cursor += match.Length;
            copied = cursor;
        }

        return result?.Append(text, copied, text.Length - copied).ToString();
    }

    /// <summary>
    /// An integer kid counts only if the element's own Pg is this page. A reference dictionary must
    /// name this page in Pg, or inherit the page from the element when it has no Pg.
    /// </summary>
    private bool RefersTo(PdfObject kid, int mcid, bool elementOnPage)
        => kid is PdfInteger number
            ? elementOnPage && number.Value == mcid
            : kid is PdfDictionary reference
                && reference.Get(Cos.MCID) is PdfInteger referenced
                && referenced.Value == mcid
                && (reference.Get(Cos.Pg) is not { } page ? elementOnPage : ReferenceEquals(page, _page.Dictionary));
}
