using System.Security.Cryptography;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Objects;
using Cos = Garrarix.Pdf.Conformance.Cos;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Tools;

public static partial class PdfOptimize
{
    /// <summary>
    /// The pixel layout a device or ICC-based colour space names.
    /// </summary>
    private static ImagePixelFormat? ColorFormat(PdfObject? colorSpace) => colorSpace switch
    {
        PdfName { Value: "DeviceGray" } => ImagePixelFormat.Gray,
        PdfName { Value: "DeviceRGB" } => ImagePixelFormat.Rgb,
        PdfName { Value: "DeviceCMYK" } => ImagePixelFormat.Cmyk,
        PdfArray { Count: 2 } array =>
            array[0].Resolve() is PdfName { Value: "ICCBased" }
                && array[1].Resolve() is PdfStream { Dictionary: {} profile }
                && profile.Get(PdfName.N) is PdfInteger { Value: var n }
                ? n switch { 1 => ImagePixelFormat.Gray, 3 => ImagePixelFormat.Rgb, 4 => ImagePixelFormat.Cmyk, _ => null }
                : null,
        _ => null,
    };

    /// <summary>
    /// Joins subsets of one font that the producer wrote as separate fonts.
    /// </summary>
    private static long MergeFontSubsets(PdfDocument work, out int merged)
    {
        // Nothing is merged and nothing is reported until a cluster is actually written.
        merged = 0;
        PdfFile file = work.File;
        // This is a cheap scan for two fonts of one subtype whose base names differ only in the
        // subset tag. Without such a pair, the costly validation run below could find nothing to
        // merge.
        if (!HasSubsetPairs(file))
        {
            return 0;
        }

        ContentFacts plan;
        try
        {
            plan = new ValidationRun(file, 100, false).Content;
        }
        catch (Exception exception) when (exception is PdfParseException or InvalidDataException or FormatException or NotSupportedException)
        {
            // Content the planner cannot read leaves every font as it is, and the step saves
            // nothing.
            return 0;
        }

        HashSet<int> form = FormFonts(file);

        // A font counts only when the document still holds the very dictionary the planner saw; a
        // dictionary the document rewrote since is a different one and stays out of the merge.
        Dictionary<int, SubsetFont> fonts = [];
        foreach ((PdfDictionary dictionary, FontUse use) in plan.Fonts)
        {
            // Fonts under the form's /DR /Font stay out of the merge, as do uses without an object
            // number.
            if (use.Id is not { } id || form.Contains(id.Number) || !ReferenceEquals(Peek(file, id.Number), dictionary))
            {
                continue;
            }

            SubsetFont? font = SubsetFont.TryRead(dictionary, id.Number, use.Codes);
            if (font is not null)
            {
                // When the planner lists one font more than once, the first entry wins.
                fonts.TryAdd(id.Number, font);
            }
        }

        // Only a key shared by at least two fonts can form a merge.
        List<IGrouping<string, SubsetFont>> candidates =
        [
            .. fonts.Values.GroupBy(f => f.Key, StringComparer.Ordinal).Where(g => g.Count() > 1),
        ];
        if (candidates.Count == 0)
        {
            return 0;
        }

        FontContentWalk usage = new(work, fonts);
        // A walk with no remaps changes nothing. It fills Uncovered, Unsafe and each font's Seen,
        // which the loop below reads.
        usage.Run(null);

        List<SubsetCluster> clusters = [];
        foreach (IGrouping<string, SubsetFont> group in candidates)
        {
            List<SubsetCluster> partial = [];
            // The font with the most codes goes first, with ties broken by the lower object
            // number. The font that starts a cluster becomes its Fonts[0], the survivor, so the
            // choice is deterministic.
            foreach (SubsetFont font in group.OrderByDescending(f => f.Codes.Count).ThenBy(f => f.Number))
            {
                if (usage.Uncovered.Contains(font.Number) || !font.ReadEntries())
                {
                    continue;
                }

                // A glyph drawn by an operator the planner did not cover was never attributed to a
                // font, so its codes are missing from Seen; such a font may join but not be remapped.
                bool canRemap = !usage.Unsafe && !font.Broken && font.Scanned.IsSubsetOf(font.Seen);
                // A font joins the first cluster that accepts it, or starts its own.
                if (!partial.Any(c => c.TryAdd(font, canRemap)))
                {
                    partial.Add(new SubsetCluster(font));
                }
            }

            // A cluster holding one font has nothing to merge.
            clusters.AddRange(partial.Where(c => c.Fonts.Count > 1));
        }

        if (clusters.Count == 0)
        {
            return 0;
        }

        PdfIndirectObjects objects = file.Objects;
        HashSet<int> droppedMasterNumbers = [];

        // The mapping keeps resources that named a dropped member resolving.
        Dictionary<int, int> mapping = [];
        Dictionary<int, Dictionary<int, int>> remaps = [];
        long written = 0;
        HashSet<int> survivors = [];
        foreach (SubsetCluster cluster in clusters)
        {
            // These references are gathered before Write changes anything, so every object the
            // members reached before the merge becomes a removal candidate. Only those left
            // unreachable later are removed.
            HashSet<int> references = [];
            foreach (SubsetFont member in cluster.Fonts)
            {
                CollectReferences(member.Font, references, objects);
            }

            try
            {
                written += cluster.Write(file);
            }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException or IndexOutOfRangeException)
            {
                // A program that was readable did not re-pack into one; this merge falls out and the
                // remaining ones still run.
                continue;
            }

            // The survivor's dictionary, as Write left it, is stored back under the survivor's own
            // number.
            objects.Set(cluster.Fonts[0].Number, cluster.Fonts[0].Font);
            survivors.Add(cluster.Fonts[0].Number);
            droppedMasterNumbers.UnionWith(references);
            foreach (SubsetFont member in cluster.Fonts)
            {
                if (!ReferenceEquals(member, cluster.Fonts[0]))
                {
                    droppedMasterNumbers.Add(member.Number);
                    mapping[member.Number] = cluster.Fonts[0].Number;
                }

                if (cluster.Remapped(member) is { } remap)
                {
                    remaps[member.Number] = remap;
                }
            }

            // The count is the fonts folded away: every member except the survivor.
            merged += cluster.Fonts.Count - 1;
        }

        // The surviving fonts are never dropped, even where another cluster reached them.
        droppedMasterNumbers.ExceptWith(survivors);
        // Sizes are taken now because removed objects can no longer be read. An object that is not
        // a stream counts as 0.
        Dictionary<int, long> candidates2 = droppedMasterNumbers.ToDictionary(n => n, n => (Peek(file, n) as PdfStream)?.RawLength ?? 0L);

        long recoded = 0;
        if (remaps.Count > 0)
        {
            // Recoding runs only where some member's codes changed. Its byte cost is deducted from
            // the saving, just like the bytes Write produced.
            recoded = usage.Run(remaps);
        }

        // Redirection must come before removal. Otherwise a dropped member that a resource still
        // names would stay reachable and survive.
        Redirect(file, mapping);
        PdfObjectGraph.RemoveUnreachable(file, droppedMasterNumbers);

        long reclaimed = candidates2.Where(e => !objects.Contains(e.Key)).Sum(e => e.Value);
        // For example, 50,000 reclaimed minus 30,000 written minus 2,000 recoded reports 18,000. A
        // net growth reports 0.
        return Math.Max(0, reclaimed - written - recoded);
    }

    /// <summary>
    /// Every object number the value reaches, resolving only the references the document holds.
    /// </summary>
    private static void CollectReferences(PdfObject value, HashSet<int> numbers, PdfIndirectObjects objects)
    {
        Stack<(PdfObject Value, int Depth)> pending = new();
        pending.Push((value, 0));
        while (pending.Count > 0)
        {
            (PdfObject current, int depth) = pending.Pop();
            // The depth cap bounds the walk. Anything deeper than 16 levels is not collected.
            if (depth > 16)
            {
                continue;
            }

            if (current is PdfReference reference)
            {
                // A number already collected is not followed again, which ends cycles. A reference
                // the document does not hold is recorded but not followed.
                if (!numbers.Add(reference.Id.Number) || !objects.Contains(reference.Id.Number))
                {
                    continue;
                }

                current = objects[reference.Id.Number];
            }

            // A direct stream embeds its own dictionary; the references worth keeping live inside it.
            PdfObject container = current is PdfStream owned ? owned.Dictionary : current;
            if (container is PdfDictionary dictionary)
            {
                foreach ((_, PdfObject entry) in dictionary)
                {
                    pending.Push((entry, depth + 1));
                }
            }
            else if (container is PdfArray array)
            {
                foreach (PdfObject entry in array)
                {
                    pending.Push((entry, depth + 1));
                }
            }
        }
    }

    private static bool HasSubsetPairs(PdfFile file)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (int number in file.Objects.Numbers)
        {
            if (Peek(file, number) is not PdfDictionary { } dictionary)
            {
                continue;
            }

            string? name = Cos.Text(dictionary.Get(Cos.BaseFont));
            // A subset tag is six capital letters and a '+'. In "ABCDEF+Helvetica", the part after
            // index 7 is "Helvetica". A name of 7 characters or fewer has no base name after the
            // tag.
            if (name is null || name.Length <= 7 || name[6] != '+' || name.AsSpan(0, 6).ContainsAnyExceptInRange('A', 'Z'))
            {
                continue;
            }

            PdfName? subtype = dictionary.GetName(PdfName.Subtype);
            // The key joins subtype and base name, as in "TrueType|Helvetica". A second Add of the
            // same key means a pair exists.
            if ((Cos.TrueType.Equals(subtype) || Cos.Type0.Equals(subtype) || Cos.Type1.Equals(subtype))
                && !seen.Add(subtype + "|" + name[7..]))
            {
                return true;
            }
        }

        return false;
    }

    private static HashSet<int> FormFonts(PdfFile file)
    {
        HashSet<int> numbers = [];

        // Text placed by a field's appearance is drawn with the fonts under /DR /Font.
        PdfDictionary? resources = file.Catalog.GetDictionary(Cos.AcroForm)?.GetDictionary(DefaultResources)?.GetDictionary(FontResources);
        if (resources is not null)
        {
            foreach ((_, PdfObject font) in resources)
            {
                if (font is PdfReference reference)
                {
                    numbers.Add(reference.Id.Number);
                }
            }
        }

        return numbers;
    }

    /// <summary>
    /// A fresh flate stream holding <paramref name="data"/>.
    /// </summary>
    private static PdfStream FlateStream(PdfDictionary dictionary, byte[] data)
    {
        // This sets /Filter on the dictionary the caller passed in.
        dictionary[PdfName.Filter] = PdfName.FlateDecode;
        return new PdfStream(dictionary, Deflate(data, PdfLimits.Default));
    }

    /// <summary>
    /// A graphics-state number rounded to three decimals, written as an integer when it is whole.
    /// </summary>
    private static PdfObject Number(double value)
    {
        double rounded = Math.Round(value, 3);
        // 0.99951 rounds to 1.0 and is written as 1, while 0.1234 is written as 0.123.
        return rounded == Math.Round(rounded) ? PdfInteger.Of((long)rounded) : new PdfReal(rounded);
    }

    /// <summary>
    /// The file exactly as the document holds it, when it holds the input unchanged.
    /// </summary>
    private static byte[] AsItIs(PdfDocument document)
    {
        // An unchanged document with input bytes is returned byte for byte.
        if (!document.RequiresFullSave && document.File.Length > 0 && document.IsUnchanged)
        {
            return document.File.Data.ToArray();
        }

        byte[] saved = document.ToArray(PdfDocumentSaveOptions.Default);
        // The full save is kept when one is required, when there is no input length to compare, or
        // when it is no larger than the input.
        if (document.RequiresFullSave || document.File.Length <= 0 || document.File.Length >= saved.Length)
        {
            return saved;
        }

        // An incremental save that keeps the version is used only when it is exactly as long as the
        // input, that is, when it appended nothing.
        byte[] revised = document.ToArray(PdfDocumentSaveOptions.Incremental with { VersionPolicy = PdfVersionPolicy.Keep });
        return revised.Length != document.File.Length ? saved : revised;
    }

    /// <summary>
    /// Opens <paramref name="input"/>, optimizes it and writes the result to <paramref name="output"/>.
    /// </summary>
    public static async Task<PdfOptimizeResult> OptimizeAsync(
        string input,
        string output,
        PdfOptimizeOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);

        PdfOptimizeResult result;
        await using (PdfDocument document = await PdfDocument.OpenAsync(input, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            result = Optimize(document, options);
        }

        await File.WriteAllBytesAsync(output, result.Data, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Writes the document and keeps the smallest result the methods produce.
    /// </summary>
    private static byte[] Save(PdfDocument document, PdfOptimizeOptions options, Dictionary<PdfOptimizeStep, long> saved, List<PdfOptimizeSkippedStep> skipped)
    {
        // CompressUnfilteredStreams is switched on only when RecompressStreams is set.
        var file = new PdfSaveOptions
        {
            CompressUnfilteredStreams = options.RecompressStreams,
            CompressionLevel = System.IO.Compression.CompressionLevel.SmallestSize,
        };

        PdfDocumentSaveOptions save = new() { File = file };
        // The plain save is the baseline that every later step is measured against.
        byte[] best = document.ToArray(save);

        // Dead objects dominate many producers' output, and removing one changes nothing a reader can
        // see.
        if (options.RemoveUnusedObjects)
        {
            if (document.File.IsLocked)
            {
                // A locked file holds objects the document never decrypted.
                skipped.Add(new PdfOptimizeSkippedStep(
                    PdfOptimizeStep.RemoveUnusedObjects,
                    "The file is encrypted and was opened without its password; its objects are kept as they are."));
            }
            else
            {
                // The removal changes the document itself, so its save becomes the new best even
                // when it is not smaller. The saving is clamped to 0.
                document.RemoveUnusedObjects();
                byte[] swept = document.ToArray(save);
                saved[PdfOptimizeStep.RemoveUnusedObjects] = Math.Max(0, best.Length - swept.Length);
                best = swept;
            }
        }

        // Object streams are skipped, with the reason, where the file may not carry them.
        if (options.ObjectStreams)
        {
            string? forbidden = ObjectStreamsForbidden(document.File);
            if (forbidden is not null)
            {
                skipped.Add(new PdfOptimizeSkippedStep(PdfOptimizeStep.ObjectStreams, forbidden));
            }
            else
            {
                PdfDocumentSaveOptions packed = save with { File = file with { ObjectStreams = PdfObjectStreamMode.Generate } };
                byte[] packedBytes = document.ToArray(packed);
                saved[PdfOptimizeStep.ObjectStreams] = Math.Max(0, best.Length - packedBytes.Length);
                // Packing is kept only when it is strictly smaller, though its clamped saving is
                // still recorded.
                if (packedBytes.Length < best.Length)
                {
                    best = packedBytes;
                }
            }
        }

        return best;
    }

    private static string? DeclaredConformance(PdfFile file)
    {
        List<string> claimed = [];
        try
        {
            // Detection runs in the order A, UA, X. A failure in a later detector keeps the names
            // already found.
            PdfAConformance? a = PdfA.Detect(file);
            if (a is not null)
            {
                claimed.Add(a.Name);
            }

            PdfUaConformance? ua = PdfUa.Detect(file);
            if (ua is not null)
            {
                claimed.Add(ua.Name);
            }

            PdfXConformance? x = PdfX.Detect(file);
            if (x is not null)
            {
                claimed.Add(x.Name);
            }
        }
        catch (Exception exception) when (exception is PdfParseException or FormatException or InvalidDataException or System.Xml.XmlException)
        {
            // A declaration that cannot be read adds nothing; what was found so far is reported.
        }

        // Two claims read as "A and B". No claim gives null, not an empty string.
        return claimed.Count == 0 ? null : string.Join(" and ", claimed);
    }

    /// <summary>
    /// Why object streams may not be written, or <see langword="null"/> when they may.
    /// </summary>
    private static string? ObjectStreamsForbidden(PdfFile file)
    {
        if (file.IsLocked)
        {
            return "The file is encrypted and was opened without its password; its objects cannot be packed into object streams.";
        }

        try
        {
            PdfAConformance? a = PdfA.Detect(file);
            // Part 1 of PDF/A does not permit object streams.
            if (a is { Part: 1 })
            {
                return $"The file declares {a.Name}, which does not allow object streams.";
            }

            PdfXConformance? x = PdfX.Detect(file);
            // Object streams arrived with PDF 1.5, so a PDF/X level based on an earlier version
            // cannot carry them.
            if (x is not null && x.Version < PdfVersion.Pdf15)
            {
                return $"The file declares {x.Name}, which must stay readable by PDF {x.Version.Major}.{x.Version.Minor} readers.";
            }
        }
        catch (Exception exception) when (exception is PdfParseException or FormatException or InvalidDataException or System.Xml.XmlException)
        {
            // Undetectable here is as uncertain as detectable and clean; the save's own checks decide.
        }

        return null;
    }

    /// <summary>
    /// Whether the file carries a digital signature whose byte range this tool would silently change.
    /// </summary>
    /// <remarks>
    /// A signature field without a value is not one, and neither is a value without a byte range. The
    /// value is recognised by its signed byte range; a non-empty /Perms dictionary counts as signed
    /// whatever the field tree says.
    /// </remarks>
    internal static bool IsSigned(PdfFile file)
    {
        // A non-empty /Perms counts as signed without looking at any field.
        if (file.Catalog.Get(Perms) is PdfDictionary { Count: > 0 })
        {
            return true;
        }

        if (file.Catalog.Get(AcroForm) is not PdfDictionary form || form.Get(Fields) is not PdfArray fields)
        {
            return false;
        }

        Stack<(PdfObject Field, int Depth)> pending = new(fields.Select(f => (f, 0)));
        // Fields are compared by reference, so a field reached twice through /Kids is visited
        // once. Together with the depth cap of 64, this ends cyclic or very deep trees.
        HashSet<PdfDictionary> visited = new(ReferenceEqualityComparer.Instance);
        while (pending.Count > 0)
        {
            (PdfObject node, int depth) = pending.Pop();
            // A kid that does not resolve to a dictionary is skipped.
            if (depth > 64 || node.Resolve() is not PdfDictionary field || !visited.Add(field))
            {
                continue;
            }

            if (field.Get(PdfName.Of("V")) is PdfDictionary { } value && value.ContainsKey(ByteRange))
            {
                return true;
            }

            if (field.Get(Kids) is PdfArray kids)
            {
                foreach (PdfObject child in kids)
                {
                    pending.Push((child, depth + 1));
                }
            }
        }

        return false;
    }

    /// <summary>Removes the pages' thumbnail images.</summary>
    private static long RemoveThumbnails(PdfDocument work)
    {
        PdfFile file = work.File;
        Dictionary<int, long> candidates = [];
        foreach (PdfPage page in work.Pages)
        {
            if (page.Dictionary[Thumb] is { } thumbnail)
            {
                // Only an indirect thumbnail becomes a removal candidate. A direct one goes away
                // with the /Thumb entry.
                Remember(thumbnail, candidates);
                page.Dictionary.Remove(Thumb);
            }
        }

        return RemoveCandidates(file, candidates);
    }

    /// <summary>Removes the document's metadata and private application data.</summary>
    private static long RemoveMetadata(PdfDocument work)
    {
        PdfFile file = work.File;
        Dictionary<int, long> candidates = [];

        // /Metadata carries XMP; /PieceInfo carries private application data.
        foreach (PdfName key in (ReadOnlySpan<PdfName>)[Metadata, PieceInfo])
        {
            if (file.Catalog[key] is { } removed)
            {
                Remember(removed, candidates);
                file.Catalog.Remove(key);
            }
        }

        foreach (PdfPage page in work.Pages)
        {
            if (page.Dictionary[PieceInfo] is { } pagePiece)
            {
                Remember(pagePiece, candidates);
                page.Dictionary.Remove(PieceInfo);
            }
        }

        return RemoveCandidates(file, candidates);
    }

    private static void Remember(PdfObject value, Dictionary<int, long> candidates)
    {
        if (value is PdfReference reference)
        {
            // The length is read before removal. A candidate that is not a stream counts as 0
            // bytes.
            candidates[reference.Id.Number] = (value.Resolve() as PdfStream)?.RawLength ?? 0;
        }
    }

    private static long RemoveCandidates(PdfFile file, Dictionary<int, long> candidates)
    {
        // A candidate still reachable from elsewhere, such as a thumbnail two pages share, stays
        // in the file and adds nothing to the total.
        PdfObjectGraph.RemoveUnreachable(file, candidates.Keys);
        long removed = 0;
        foreach ((int number, long length) in candidates)
        {
            if (!file.Objects.Contains(number))
            {
                removed += length;
            }
        }

        return removed;
    }
}
