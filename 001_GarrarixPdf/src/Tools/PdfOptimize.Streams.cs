/*
 * Shrinks a parsed PDF in place and returns how many bytes each pass saved. The image pass works
 * out the density each image is shown at, then downsamples or re-encodes it as JPEG, and puts the
 * original back when the result is not small enough. Duplicate removal hashes each stream's raw
 * bytes and dictionary and keeps the lowest-numbered copy. It then points every reference at that
 * copy and deletes the others. Recompression re-deflates streams that are unfiltered or plain
 * Flate. Every pass reads objects through Peek, so an object that fails to parse is simply
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Tools;

public static partial class PdfOptimize
{
    private static readonly PdfName ParentKey = PdfName.Of("Parent"), TypeKey = PdfName.Type, SMask = PdfName.Of("SMask"), Mask = PdfName.Of("Mask"),
        Decode = PdfName.Of("Decode"), ImageMask = PdfName.Of("ImageMask"), ColorSpace = PdfName.Of("ColorSpace"), Width = PdfName.Of("Width"), Height = PdfName.Of("Height");

    private static readonly PdfName[] KeptEntries = { PdfName.Of("OC"), PdfName.Of("Intent"), PdfName.Of("Interpolate"), PdfName.Of("Metadata"), PdfName.Of("StructParent"), PdfName.Of("ID"), PdfName.Of("Name") };
    private static readonly PdfName DefaultResources = PdfName.Of("DR"), FontResources = PdfName.Of("Font"), Thumb = PdfName.Of("Thumb"), Metadata = PdfName.Of("Metadata"), PieceInfo = PdfName.Of("PieceInfo");
    private static readonly PdfName Dl = PdfName.Of("DL"), AcroForm = PdfName.Of("AcroForm"), Fields = PdfName.Of("Fields"), Kids = PdfName.Of("Kids"), ByteRange = PdfName.Of("ByteRange"), Perms = PdfName.Of("Perms");
    /// <summary>
    /// Dl, Metadata, StructTreeRoot, Subtype and Form are the names that the duplicate and
    /// recompression passes below check before touching a stream.
    /// </summary>
    private static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot"), Subtype = PdfName.Of("Subtype"), Form = PdfName.Of("Form");

    /// <summary>
    /// Only images that Resolutions measured on a page are considered. A replacement goes in
    /// through ReplaceImage and is undone when it fails the size rule. Savings are written to saved
    /// only for steps the options enable, so an enabled step with no gain still records zero.
    /// </summary>
    private static void OptimizeImages(PdfDocument work, PdfOptimizeOptions options, Dictionary<PdfOptimizeStep, long> saved, StepCounts counts)
    {
        var objects = work.File.Objects;
        var images = work.FindImages();
        if (images.Count is 0) return;
        var resolutions = Resolutions(work, images);
        long dpi = 0, jpeg = 0;

        foreach (var image in images)
        {
            // With no measured display density there is nothing to compare against the thresholds,
            // so the image stays as it is.
            if (!resolutions.TryGetValue(image.Reference.Id.Number, out var displayed)) continue;
            if (objects[image.Reference.Id] is not PdfStream stream || !TryDecode(stream, out var pixels)) continue;
            var bilevel = pixels.BitsPerComponent is 1;
            var target = bilevel ? options.BilevelDpi : options.ImageDpi;
            // The trigger is never below the target, so an image shown at or under its target
            // density is never resampled.
            var trigger = Math.Max(target, bilevel ? options.BilevelDpiThreshold : options.ImageDpiThreshold);
            var width = pixels.Width;
            var height = pixels.Height;
            var newWidth = width;
            if (options.ResampleImages && Math.Max(displayed.HorizontalDpi, displayed.VerticalDpi) > trigger)
            {
                // Scales by target over shown density and never upward. For example, 3000 pixels
                // wide shown at 600 dpi with a 150 dpi target gives round(3000 × 150 / 600) = 750.
                // The clamp keeps at least one pixel. From here on, newWidth and height hold the
                // output size.
                newWidth = Math.Clamp((int) Math.Round(pixels.Width * target / Math.Max(displayed.HorizontalDpi, target)), 1, pixels.Width);
                height = Math.Clamp((int) Math.Round(pixels.Height * target / Math.Max(displayed.VerticalDpi, target)), 1, pixels.Height);
            }
            var resampled = newWidth < pixels.Width || height < pixels.Height;
            // JPEG is only considered for 8-bit, non-indexed pixels. The image must also already
            // be JPEG, be continuous tone, or the screenshot option must allow it.
            var jpegInput = options.JpegImages && pixels.BitsPerComponent is 8 && pixels.Format is not ImagePixelFormat.Indexed
                && (IsJpeg(stream.Dictionary) || options.JpegForScreenshots || IsContinuousTone(pixels));
            if (!resampled && !jpegInput) continue;
            PdfImageXObject replacement;
            try
            {
                // Resampled JPEG candidates are scaled and then JPEG-encoded, and other resampled
                // images go through PdfImages at the new bounds. Unresampled ones are only
                // re-encoded. An InvalidDataException from either path leaves the image untouched.
                replacement = resampled
                    ? jpegInput
                        ? JpegEncoder.ToXObject(Resampler.Resample(pixels, newWidth, height), options.JpegQuality)
                        : PdfImages.ToXObject(pixels, new PdfImageOptions { MaxWidth = newWidth, MaxHeight = height })
                    : JpegEncoder.ToXObject(pixels, options.JpegQuality);
            }
            catch (InvalidDataException) { continue; }
            work.ReplaceImage(image, replacement, PdfImageFit.Stretch);
            // Never enlarge an image.
            if (objects[image.Reference.Id] is not PdfStream replaced) continue;
            // A resample only has to be smaller, but a plain re-encode must beat 90% of the old
            // size. For example, with 100000 raw bytes the threshold is 100000 × 9 / 10 = 90000,
            // so the replacement must be under 90000.
            var original = resampled ? stream.RawLength : stream.RawLength * 9 / 10;
            // Storing the old stream back under the same number undoes ReplaceImage.
            if (replaced.RawLength >= original) { objects.Set(image.Reference.Id.Number, stream); continue; }
            // CarryOver runs only for replacements that are kept, taking the old dictionary as
            // source.
            CarryOver(stream.Dictionary, replaced.Dictionary);
            var bytes = stream.RawLength - replaced.RawLength;
            if (resampled) { counts.Resampled++; dpi += bytes; }
            else { counts.Reencoded++; jpeg += bytes; }
        }
        if (options.ResampleImages) saved[PdfOptimizeStep.ResampleImages] = dpi;
        if (options.JpegImages) saved[PdfOptimizeStep.JpegImages] = jpeg;
    }

    /// <summary>The pixel density each image is shown at, the highest over all pages that place it. Images the layout walk never sees are left out.</summary>
    internal static Dictionary<int, (double HorizontalDpi, double VerticalDpi)> Resolutions(PdfDocument document, IReadOnlyList<PdfImageInfo> images)
    {
        // Keys compare by instance, not content, so identical-looking image dictionaries stored
        // under different numbers stay distinct.
        var onPage = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
        foreach (var image in images)
            if (document.File.Objects[image.Reference.Id] is PdfStream stream) onPage[stream.Dictionary] = image.Reference.Id.Number;

        var resolutions = new Dictionary<int, (double HorizontalDpi, double VerticalDpi)>();
        var extractor = new PdfExtractor(document.File);
        foreach (var page in extractor.GetPages())
        {
            // UserUnit converts the page's user space units to points, so the placed size is
            // measured in points.
            var unitInPoints = PdfReportBuilder.UserUnit(document.Pages[page.Index].Dictionary);
            foreach (var image in page.Images)
            {
                if (image.IsInline || !onPage.TryGetValue(image.Dictionary, out var number) || image.PlacedWidth <= 0 || image.PlacedHeight <= 0) continue;
                // For example, 1200 pixels placed 288 points wide with a unit of 1 gives 1200 × 72
                // / 288 = 300 dpi.
                var horizontal = image.Width * 72 / (image.PlacedWidth * unitInPoints);
                var vertical = image.Height * 72 / (image.PlacedHeight * unitInPoints);
                // Each axis keeps its highest value over all placements, so the sharpest placement
                // sets the limit.
                resolutions[number] = resolutions.TryGetValue(number, out var seen) ? (Math.Max(seen.HorizontalDpi, horizontal), Math.Max(seen.VerticalDpi, vertical)) : (horizontal, vertical);
            }
        }
        return resolutions;
    }

    /// <summary>Collapses streams whose raw bytes and dictionaries are identical into one copy, deleting the rest with every reference to them. Writers produce this routinely — the same logo embedded once per page.</summary>
    internal static long RemoveDuplicateStreams(PdfFile file, out int removed)
    {
        removed = 0;
        var objects = file.Objects;
        // The digest keeps the table small; equal digests with different bytes are compared for real before joining.
        var groups = new Dictionary<(int, string), List<(int number, PdfStream stream, byte[] dictionary)>>();
        var redirect = new Dictionary<int, int>();
        var markedContent = file.Catalog.ContainsKey(StructTreeRoot);
        // Numbers are visited in ascending order, so the lowest-numbered copy of each group
        // becomes the survivor that later ones redirect to.
        foreach (var number in objects.Numbers.Order().ToList())
        {
            if (Peek(file, number) is not PdfStream stream || IsStructural(stream.Dictionary)) continue;
            // In a tagged document form XObjects stay separate copies.
            if (markedContent && stream.Dictionary.GetName(Subtype) is { } kind && kind.Equals(Form)) continue;
            var raw = stream.RawData;
            // The key pairs the raw length with a SHA-256 hex digest. Streams differing in either
            // land in separate buckets.
            var key = (raw.Length, Convert.ToHexString(SHA256.HashData(raw.Span)));
            var dictionary = DictionaryBytes(stream.Dictionary);
            if (!groups.TryGetValue(key, out var bucket)) groups[key] = bucket = new List<(int, PdfStream, byte[])>();
            // The bucket holds only streams with the same key. A join still requires the
            // serialized dictionary and every raw byte to match.
            var match = bucket.FindIndex(g => g.dictionary.AsSpan().SequenceEqual(dictionary) && g.stream.RawData.Span.SequenceEqual(raw.Span));
            if (match < 0) bucket.Add((number, stream, dictionary));
            else redirect[number] = bucket[match].number;
        }
        // With no duplicates found the file is left untouched and zero bytes are reported.
        if (redirect.Count == 0) return 0;
        // References are rewritten before any copy is deleted, so the survivors never point at a
        // removed number.
        Redirect(file, redirect);
        long bytes = 0;
        foreach (var number in redirect.Keys)
        {
            // The size is read here because Redirect skipped these numbers and they still hold
            // their stream. It counts only if Remove succeeds.
            var recorded = Peek(file, number) is PdfStream peeked ? peeked.RawLength : 0;
            if (!objects.Remove(number)) continue;
            bytes += recorded;
            removed++;
        }
        return bytes;
    }

    /// <summary>
    /// Serializes a copy without Length, so two streams whose Length entries differ in form, such
    /// as one given as an indirect reference, can still compare equal.
    /// </summary>
    private static byte[] DictionaryBytes(PdfDictionary dictionary)
    {
        var copy = new PdfDictionary();
        foreach (var (key, value) in dictionary) if (!key.Equals(PdfName.Length)) copy[key] = value;
        return PdfObjectWriter.ToBytes(copy);
    }

    /// <summary>Object streams and cross-reference streams are left alone.</summary>
    private static bool IsStructural(PdfDictionary dictionary) => dictionary.GetName(PdfName.Type) is { } kind && (kind.Equals(PdfName.ObjStm) || kind.Equals(PdfName.XRef));

    /// <summary>Every reference to a removed copy points at the one that survives, so nothing dangles.</summary>
    private static void Redirect(PdfFile file, Dictionary<int, int> map)
    {
        var objects = file.Objects;
        // The numbers are snapshotted because objects.Set runs during the loop.
        foreach (var number in objects.Numbers.ToList())
        {
            if (map.ContainsKey(number) || Peek(file, number) is not PdfObject value) continue;
            if (!Rewrite(value is PdfStream inner ? inner.Dictionary : value, file, map)) continue;
            // The object and its stream stay the same shared instance; storing it again updates what the writer observes.
            objects.Set(number, value);
        }
        // The trailer is not one of the numbered objects, so it is rewritten separately. Whether
        // it changed does not matter.
        Rewrite(file.Trailer, file, map);
    }

    /// <summary>
    /// Walks the dictionaries and arrays nested directly inside one object, without following
    /// references, since those objects get their own turn in Redirect. Only the object number is
    /// matched, not the generation. The seen set by instance stops shared or cyclic nesting from
    /// being visited twice. Returns true when at least one reference was replaced.
    /// </summary>
    private static bool Rewrite(PdfObject value, PdfFile file, Dictionary<int, int> map)
    {
        var changed = false;
        var stack = new Stack<PdfObject>();
        var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        stack.Push(value);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!seen.Add(current)) continue;
            switch (current)
            {
                case PdfDictionary dictionary:
                    // The keys are copied first because entries are reassigned while the
                    // dictionary is walked.
                    foreach (var key in dictionary.Select(entry => entry.Key).ToList())
                    {
                        var item = dictionary[key];
                        if (item is PdfReference reference && map.TryGetValue(reference.Id.Number, out var canonical))
                        {
                            dictionary[key] = file.Objects.ReferenceTo(canonical);
                            changed = true;
                        }
                        else if (item is PdfDictionary or PdfArray) stack.Push(item);
                    }
                    break;
                case PdfArray elements:
                    for (var i = 0; i < elements.Count; i++)
                    {
                        if (elements[i] is PdfReference reference && map.TryGetValue(reference.Id.Number, out var canonical))
                        {
                            elements[i] = file.Objects.ReferenceTo(canonical);
                            changed = true;
                        }
                        else if (elements[i] is PdfDictionary or PdfArray) stack.Push(elements[i]);
                    }
                    break;
            }
        }
        return changed;
    }

    /// <summary>Replaces streams that compress well with a basic <c>FlateDecode</c> stream of the same bytes. The decoded data is kept intact and the saving depends on the input.</summary>
    internal static long RecompressStreams(PdfFile file, out int recompressed)
    {
        recompressed = 0;
        long bytes = 0;
        var objects = file.Objects;
        foreach (var number in objects.Numbers.ToList())
        {
            // Streams with decode parameters, a DL entry, Type Metadata, or structural types are
            // skipped, as are objects that fail to parse.
            if (Peek(file, number) is not PdfStream stream || IsStructural(stream.Dictionary)
                || stream.Dictionary.ContainsKey(PdfName.DecodeParms) || stream.Dictionary.ContainsKey(Dl)
                || stream.Dictionary.GetName(PdfName.Type) is { } kind && kind.Equals(Metadata)) continue;
            var filter = stream.Dictionary.Get(PdfName.Filter);
            // Only unfiltered streams and those filtered by FlateDecode alone, as a name or a
            // one-element array, are decoded here.
            if (filter is not null && !(filter is PdfName name && name.Equals(PdfName.FlateDecode)
                || filter is PdfArray { Count: 1 } chain && chain.Get(0) is PdfName single && single.Equals(PdfName.FlateDecode))) continue;
            byte[] raw;
            try { raw = stream.ReadDecoded(); }
            catch (Exception error) when (error is PdfParseException or InvalidDataException or NotSupportedException or FormatException) { continue; }
            var packed = Deflate(raw, file.Limits);
            // The new data must be smaller than the stored raw bytes, and file.Limits must accept
            // the decoded-to-compressed ratio.
            if (packed.Length >= stream.RawLength || !file.Limits.AllowsCompression(raw.Length, packed.Length)) continue;
            var dictionary = new PdfDictionary();
            // Length and Filter are dropped because the new stream has different bytes and exactly
            // one filter.
            foreach (var (key, value) in stream.Dictionary) if (!key.Equals(PdfName.Length) && !key.Equals(PdfName.Filter)) dictionary[key] = value;
            dictionary[PdfName.Filter] = PdfName.FlateDecode;
            bytes += stream.RawLength - packed.Length;
            objects.Set(number, new PdfStream(dictionary, packed));
            recompressed++;
        }
        return bytes;
    }

    /// <summary>
    /// Uses the smallest-size Deflate level, bounded by the file's limits.
    /// </summary>
    private static byte[] Deflate(byte[] data, PdfLimits limits) => RatioCappedDeflate.Compress(data, CompressionLevel.SmallestSize, limits);

    /// <summary>The object stored under the number, or null where it cannot be parsed.</summary>
    private static PdfObject? Peek(PdfFile file, int number)
    {
        try { return file.Objects[number]; }
        catch (PdfParseException) { return null; }
    }

    internal readonly partial record struct UnitArea(double Left, double Bottom, double Right, double Top)
    {
        /// <summary>
        /// An area counts only with positive width and height, so a zero or inverted box is treated
        /// as empty.
        /// </summary>
        public bool IsSome => Right > Left && Top > Bottom;
        public UnitArea Union(UnitArea other)
        {
            // An empty side yields the other side unchanged. Otherwise the result is the bounding
            // box: (0,0,2,2) with (1,1,3,4) gives (0,0,3,4).
            if (!IsSome) return other;
            return !other.IsSome ? this
                : new UnitArea(Math.Min(Left, other.Left), Math.Min(Bottom, other.Bottom), Math.Max(Right, other.Right), Math.Max(Top, other.Top));
        }
    }
}
