/*
 * Reads and writes form-field lock dictionaries and computes a SHA-256 fingerprint for each named
 * form field. Fields walks the AcroForm tree down to terminal fields with their widgets.
 * Fingerprints hashes each field's inherited value, its flags without the read-only bit, a fixed
 * set of display keys and its widgets, so marking a field read-only leaves its fingerprint
 * unchanged. Referenced objects are hashed through a per-call HashContext that caches digests by
 * object identity and depth and breaks cycles. Lock parameters round-trip through WriteLock and
 * ReadLock and can come from a signature's FieldMDP reference or a field's Lock entry.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Signatures;

internal static class WorkflowCos
{
    public static readonly PdfName Lock = PdfName.Of("Lock");
    public static readonly PdfName SigFieldLock = PdfName.Of("SigFieldLock");
    public static readonly PdfName Action = PdfName.Of("Action");
    public static readonly PdfName Ff = PdfName.Of("Ff");
    public static readonly PdfName AS = PdfName.Of("AS");
    public static readonly PdfName SignAfter = PdfName.Of("SYVOVEL_SignAfter");
    public static readonly PdfName LegacySignAfter = PdfName.Of("GarrarixSignAfter");
    /// <summary>
    /// Each key's name is hashed before its inherited value, so a missing key (hashed as "null")
    /// still marks its place in the digest.
    /// </summary>
    private static readonly PdfName[] ShownKeys =
    [
        PdfName.Of("DA"), PdfName.Of("Q"), PdfName.Of("Opt"), PdfName.Of("MaxLen"), PdfName.Of("DS"),
        PdfName.Of("RV"), PdfName.Of("TI"), PdfName.Of("I")
    ];
    /// <summary>
    /// Bit 1 of Ff; it is masked out of every hashed flag value and is the only bit
    /// OnlySetsReadOnly allows to change.
    /// </summary>
    private const int ReadOnlyFlag = 1;

    /// <summary>
    /// Returns null for null input or when dereferencing throws one of the three listed exceptions;
    /// other exceptions propagate, and callers treat null as an absent entry.
    /// </summary>
    public static PdfObject? Resolve(PdfObject? value)
    {
        if (value == null) return null;
        try { return value.Resolve(); }
        catch (Exception ex) when (ex is FormatException or InvalidDataException or KeyNotFoundException) { return null; }
    }

    /// <summary>
    /// Action is written as the enum member's name, and Fields only for Include or Exclude, since
    /// All needs no list; P appears only when a DocMdp value is given.
    /// </summary>
    public static PdfDictionary WriteLock(PdfFieldLock? fields, DocMdp? document, PdfName type)
    {
        var dictionary = new PdfDictionary { [PdfName.Type] = type };
        if (fields != null)
        {
            dictionary[Action] = PdfName.Of(fields.Action.ToString());
            if (fields.Action != PdfFieldLockAction.All)
                dictionary[SignatureNames.Fields] = new PdfArray(fields.Fields.Select(f => (PdfObject)new PdfString(f)));
        }
        if (document is { } mdp) dictionary[SignatureNames.P] = PdfInteger.Of((int)mdp);
        return dictionary;
    }

    /// <summary>
    /// A missing or unknown Action yields null fields, and non-string entries in Fields are
    /// dropped; a P outside 1 to 3, including the default 0 for a missing key, yields no DocMdp.
    /// </summary>
    public static (PdfFieldLock? Fields, DocMdp? Document) ReadLock(PdfDictionary? dictionary)
    {
        if (dictionary == null) return (null, null);
        PdfFieldLock? fields = null;
        string? action = dictionary.GetName(Action)?.ToString();
        var names = (dictionary.GetArray(SignatureNames.Fields) ?? []).Select(Resolve).OfType<PdfString>().Select(s => s.ToText()).ToList();
        if (action == nameof(PdfFieldLockAction.All)) fields = PdfFieldLock.All;
        else if (action is nameof(PdfFieldLockAction.Include) or nameof(PdfFieldLockAction.Exclude))
            fields = new PdfFieldLock { Action = action == nameof(PdfFieldLockAction.Include) ? PdfFieldLockAction.Include : PdfFieldLockAction.Exclude, Fields = names };
        var value = dictionary.GetInt(SignatureNames.P, 0);
        return (fields, value is >= 1 and <= 3 ? (DocMdp)value : null);
    }

    /// <summary>
    /// The first Reference entry whose TransformMethod is FieldMDP decides the result; later
    /// entries are not examined.
    /// </summary>
    public static (PdfFieldLock? Fields, DocMdp? Document) AppliedLock(PdfDictionary signature)
    {
        foreach (var report in signature.GetArray(SignatureNames.Reference) ?? [])
        {
            if (Resolve(report) is PdfDictionary transform && SignatureNames.FieldMdp.Equals(transform.GetName(SignatureNames.TransformMethod)))
                return ReadLock(transform.GetDictionary(SignatureNames.TransformParams));
        }
        return (null, null);
    }

    public static (PdfFieldLock? Fields, DocMdp? Document) RequestedLock(PdfDictionary field) => ReadLock(field.GetDictionary(Lock));

    /// <summary>
    /// The legacy key is read only when the primary key holds no array; empty names are dropped.
    /// </summary>
    public static IReadOnlyList<string> After(PdfDictionary field)
    {
        return (field.GetArray(SignAfter) ?? field.GetArray(LegacySignAfter) ?? [])
            .Select(Resolve).OfType<PdfString>().Select(s => s.ToText()).Where(s => s.Length > 0).ToList();
    }

    public static List<CosField> Fields(PdfFile file)
    {
        var result = new List<CosField>();
        // A document with no AcroForm or no Fields array yields an empty list.
        if (Resolve(file.Catalog[SignatureNames.AcroForm]) is not PdfDictionary acro || Resolve(acro[SignatureNames.Fields]) is not PdfArray fields) return result;
        // Identity-based, so each dictionary is visited once even when the tree shares nodes or
        // loops.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var item in fields) Walk(item, null, null, seen, result, 0);
        return result;
    }

    public static Dictionary<string, FieldFingerprint> Fingerprints(PdfFile file)
    {
        // Shared by all fields in this call, so an object referenced from several fields is hashed
        // once per depth.
        var context = new HashContext(new Dictionary<(PdfObject, int), byte[]>(new TargetComparer()), new HashSet<PdfObject>(ReferenceEqualityComparer.Instance));
        var values = new Dictionary<string, (List<byte[]> Hashes, bool Empty)>(StringComparer.Ordinal);
        foreach (var field in Fields(file))
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            Append(hash, Inherited(field.Dictionary, SignatureNames.V), context, 0);
            var ff = (Resolve(Inherited(field.Dictionary, Ff)) as PdfInteger)?.Value ?? 0;
            // Clears the read-only bit and bit 31: an Ff of 3 is hashed as 2.
            Append(hash, PdfInteger.Of((ff & ~ReadOnlyFlag) & int.MaxValue), context, 0);
            foreach (var key in ShownKeys) { hash.AppendData(PdfObjectWriter.ToBytes(key)); Append(hash, Inherited(field.Dictionary, key), context, 0); }
            foreach (var widget in field.Widgets) AppendWidget(hash, widget, context);
            // Only the field's own V is checked here, not an inherited one.
            var empty = field.IsSignature && Resolve(field.Dictionary.Get(SignatureNames.V)) is not PdfDictionary;
            var digest = hash.GetHashAndReset();
            // Fields sharing a full name collect their digests in walk order, and the name counts
            // as empty only if every one of them is empty.
            if (values.TryGetValue(field.FullName, out var previous)) { previous.Hashes.Add(digest); values[field.FullName] = (previous.Hashes, previous.Empty && empty); }
            else values[field.FullName] = ([digest], empty);
        }
        var result = new Dictionary<string, FieldFingerprint>(values.Count, StringComparer.Ordinal);
        foreach (var (name, (hashes, empty)) in values)
        {
            // One digest is hex-encoded directly; several are concatenated and hashed again, so
            // their order affects the result.
            var hexadecimal = hashes.Count == 1 ? Convert.ToHexString(hashes[0]) : Convert.ToHexString(SHA256.HashData(hashes.SelectMany(h => h).ToArray()));
            result[name] = new FieldFingerprint(hexadecimal, empty);
        }
        return result;
    }

    /// <summary>
    /// Follows Parent links through at most 32 dictionaries and returns the first non-null entry
    /// unresolved, leaving references for Append to hash.
    /// </summary>
    public static PdfObject? Inherited(PdfDictionary field, PdfName key)
    {
        var current = field;
        for (var depth = 0; current != null && depth < 32; depth++)
        {
            var value = current[key];
            if (value != null) return value;
            current = Resolve(current[SignatureNames.Parent]) as PdfDictionary;
        }
        return null;
    }

    /// <summary>
    /// Compares the after dictionary's own Ff with the before field's inherited Ff plus bit 1: an
    /// old value of 4 requires exactly 5. A missing Ff in after gives false.
    /// </summary>
    public static bool OnlySetsReadOnly(PdfDictionary before, PdfDictionary after)
    {
        var old = (Resolve(Inherited(before, Ff)) as PdfInteger)?.Value ?? 0;
        var value = (Resolve(after[Ff]) as PdfInteger)?.Value;
        return value == (old | ReadOnlyFlag);
    }

    private static void Walk(PdfObject item, string? parentName, PdfName? inheritedType, HashSet<PdfDictionary> seen, List<CosField> result, int depth)
    {
        // Stops beyond depth 32, on anything that is not a dictionary, or on an already visited
        // node.
        if (depth > 32 || Resolve(item) is not PdfDictionary field || !seen.Add(field)) return;
        var partialName = (field.Get(SignatureNames.T) as PdfString)?.ToText();
        // A node without T takes its parent's name; parent "a" with T "b" gives "a.b".
        var fullName = partialName == null ? parentName : parentName == null ? partialName : parentName + "." + partialName;
        var type = field.GetName(SignatureNames.FT) ?? inheritedType;
        var kids = new List<PdfDictionary>();
        var hierarchical = false;
        foreach (var kid in field.GetArray(SignatureNames.Kids) ?? [])
        {
            if (Resolve(kid) is not PdfDictionary childNode) continue;
            // A kid with T or Kids is itself a field node and is walked; other kids are treated as
            // widgets of this node.
            if (childNode.ContainsKey(SignatureNames.T) || childNode.ContainsKey(SignatureNames.Kids)) { hierarchical = true; Walk(kid, fullName, type, seen, result, depth + 1); }
            else kids.Add(childNode);
        }
        // A node with any field children is not terminal and is not listed, and its widget kids
        // are dropped with it; unnamed nodes are skipped too.
        if (hierarchical || fullName == null) return;
        // A field merged with its widget in one dictionary becomes its own only widget.
        if (kids.Count == 0 && SignatureNames.Widget.Equals(field.GetName(PdfName.Subtype))) kids.Add(field);
        result.Add(new CosField(fullName, field, type, kids));
    }

    /// <summary>
    /// Keys are hashed in ordinal order for a stable digest; Parent and P are skipped, and Ff loses
    /// its read-only bit as in Fingerprints.
    /// </summary>
    private static void AppendWidget(IncrementalHash hash, PdfDictionary widget, HashContext context)
    {
        hash.AppendData("widget<<"u8);
        foreach (var key in widget.Keys.OrderBy(k => k.ToString(), StringComparer.Ordinal))
        {
            if (key.Equals(SignatureNames.Parent) || key.Equals(SignatureNames.P)) continue;
            hash.AppendData(PdfObjectWriter.ToBytes(key));
            if (key.Equals(Ff) && Resolve(widget[key]) is PdfInteger flags) Append(hash, PdfInteger.Of((flags.Value & ~ReadOnlyFlag) & int.MaxValue), context, 1);
            else Append(hash, widget[key], context, 1);
        }
        hash.AppendData(">>"u8);
    }

    private static void Append(IncrementalHash hash, PdfObject? value, HashContext context, int depth)
    {
        // The depth cap writes a single marker instead of the subtree.
        if (depth > 16) { hash.AppendData("~"u8); return; }
        switch (value)
        {
            case null: hash.AppendData("null"u8); return;
            case PdfReference reference:
                var resolved = Resolve(reference);
                // An unresolved target or one already being hashed higher up the same chain writes
                // "@" instead of recursing.
                if (resolved == null || context.Active.Contains(resolved)) { hash.AppendData("@"u8); return; }
                // Cached per depth because the depth cap can cut the same object's subtree
                // differently at different depths.
                if (!context.Digests.TryGetValue((resolved, depth), out var digest))
                {
                    context.Active.Add(resolved);
                    using (var inner = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) { Append(inner, resolved, context, depth + 1); digest = inner.GetHashAndReset(); }
                    context.Active.Remove(resolved);
                    context.Digests[(resolved, depth)] = digest;
                }
                hash.AppendData("R"u8);
                hash.AppendData(digest);
                return;
            case PdfStream stream:
                Append(hash, stream.Dictionary, context, depth + 1);
                hash.AppendData("stream"u8);
                // Stream bytes are hashed raw, without decoding.
                hash.AppendData(stream.RawData.Span);
                return;
            case PdfDictionary dictionary:
                hash.AppendData("<<"u8);
                foreach (var key in dictionary.Keys.OrderBy(k => k.ToString(), StringComparer.Ordinal))
                    if (!key.Equals(SignatureNames.Parent) && (!(key.Equals(SignatureNames.P) || key.Equals(SignatureNames.Data)) || dictionary[key] is not PdfReference))
                        if (!key.Equals(PdfName.Length)) { hash.AppendData(PdfObjectWriter.ToBytes(key)); Append(hash, dictionary[key], context, depth + 1); }
                hash.AppendData(">>"u8);
                return;
            case PdfArray array:
                hash.AppendData("["u8);
                foreach (var element in array) Append(hash, element, context, depth + 1);
                hash.AppendData("]"u8);
                return;
            default:
                // Scalars are serialized and followed by a space so adjacent values cannot run
                // together.
                hash.AppendData(PdfObjectWriter.ToBytes(value));
                hash.AppendData(" "u8);
                return;
        }
    }

    /// <summary>
    /// Digests caches finished subtree hashes; Active holds the objects currently being hashed, for
    /// cycle detection.
    /// </summary>
    private readonly record struct HashContext(Dictionary<(PdfObject Target, int Depth), byte[]> Digests, HashSet<PdfObject> Active);
    /// <summary>
    /// Matches keys by object identity and depth, not by PdfObject equality.
    /// </summary>
    private sealed class TargetComparer : IEqualityComparer<(PdfObject, int)>
    {
        public bool Equals((PdfObject, int) x, (PdfObject, int) y) => ReferenceEquals(x.Item1, y.Item1) && x.Item2 == y.Item2;
        public int GetHashCode((PdfObject, int) obj) => HashCode.Combine(RuntimeHelpers.GetHashCode(obj.Item1), obj.Item2);
    }
}

/// <summary>
/// Hex fingerprint of a field name plus whether the name holds only signature fields with no
/// signature dictionary as their own value.
/// </summary>
internal readonly record struct FieldFingerprint(string Hash, bool IsEmptySignatureField);

internal sealed class XadesRefusedException(string message) : InvalidOperationException(message);
