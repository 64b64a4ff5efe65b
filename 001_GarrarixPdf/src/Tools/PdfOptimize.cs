using System.Globalization;
using System.Text;

using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Smaller PDFs, step by step.
///
/// Every reduction is done one named step at a time, each charged the bytes it actually removed.
/// </summary>
public static partial class PdfOptimize
{
    const double MinimumCropShare = 0.05;

    /// <summary>
    /// Why <i>ToSize</i> did not re-encode any image.
    /// </summary>
    const string ShrinkNoModify = "The file is encrypted and its permissions do not allow changes, so its images are not scaled and only the lossless save runs. Open it with the owner password to scale images.";

    /// <summary>
    /// Why every step that <i>changes</i> the content was skipped.
    /// </summary>
    const string NoModify = "The file is encrypted and its permissions do not allow changes, so this step that changes content is skipped and only the lossless structural steps run. Open it with the owner password to run every step.";

    static void CropImages(PdfDocument work, PdfOptimizeOptions options, Dictionary<PdfOptimizeStep, long> saved, StepCounts counts)
    {
        // The step is reported as 0 even when no cropping happens.
        saved[PdfOptimizeStep.CropImages] = 0;
        IReadOnlyList<PdfImageInfo> images = work.FindImages();
        if (images.Count == 0 || VisibleAreas(work, images) is not { } areas)
        {
            return;
        }
        Dictionary<int, int> references = References(work.File);
        HashSet<int> known = ImagesWithKnownUses(work, references);
        long total = 0;
        foreach (PdfImageInfo image in images)
        {
            int number = image.Reference.Id.Number;
            // An image with any use that ImagesWithKnownUses could not account for is skipped,
            // because the replacement would reach that use as well.
            if (known.Contains(number) && areas.TryGetValue(number, out UnitArea area) && area.IsSome && work.File.Objects[image.Reference.Id] is PdfStream original &&
                Crop(work.File, number, original, area, options, references) is { } cropped)
            {
                total += cropped;
                counts.Cropped++;
            }
        }
        saved[PdfOptimizeStep.CropImages] = total;
    }

    /// <summary>
    /// Where each visible image is actually painted.
    /// </summary>
    internal static Dictionary<int, UnitArea>? VisibleAreas(PdfDocument document, IReadOnlyList<PdfImageInfo> images)
    {
        // Images are matched by dictionary identity, because the extractor hands back the same
        // dictionary objects it found in the file.
        Dictionary<PdfDictionary, int> painted = new(ReferenceEqualityComparer.Instance);
        foreach (PdfImageInfo photo in images)
        {
            if (document.File.Objects[photo.Reference.Id] is PdfStream stream)
            {
                painted[stream.Dictionary] = photo.Reference.Id.Number;
            }
        }
        Dictionary<int, UnitArea> areas = [];
        Extract.PdfExtractor extractor = new(document.File, new Extract.ExtractionOptions { DetectHiddenText = true });
        foreach (Extract.ExtractedPage page in extractor.GetPages())
        {
            if (page.IsIncomplete)
            {
                // One page that could not be traced fully stops all cropping. An image painted
                // there could otherwise be cut to the parts seen on other pages.
                return null;
            }
            foreach (Extract.ExtractedImage image in page.Images)
            {
                if (image.IsInline || !painted.TryGetValue(image.Dictionary, out int number))
                {
                    continue;
                }
                UnitArea clip = UnitArea.Of(image.Transform, image.VisibleBounds);
                // An image painted several times keeps the union of all its visible areas.
                areas[number] = areas.TryGetValue(number, out UnitArea seen) ? seen.Union(clip) : clip;
            }
        }
        return areas;
    }

    /// <summary>
    /// Counts every <i>indirect</i> reference in the file: the objects' own <i>and</i> the trailer's.
    /// </summary>
    static Dictionary<int, int> References(PdfFile file)
    {
        Dictionary<int, int> counts = [];
        foreach (int number in file.Objects.Numbers.ToList())
        {
            if (Peek(file, number) is { } value)
            {
                CountReferences(value is PdfStream stream ? stream.Dictionary : value, counts);
            }
        }
        // Trailer references count too, so an object the trailer points at is never taken as used
        // only once.
        CountReferences(file.Trailer, counts);
        return counts;
    }

    static void CountReferences(PdfObject value, Dictionary<int, int> counts)
    {
        Stack<PdfObject> stack = new();
        HashSet<PdfObject> seen = new(ReferenceEqualityComparer.Instance);
        stack.Push(value);
        while (stack.Count > 0)
        {
            PdfObject node = stack.Pop();
            // A shared direct object is scanned once. References are counted but not followed,
            // since each indirect object is scanned by the caller.
            if (!seen.Add(node))
            {
                continue;
            }
            IEnumerable<PdfObject> children = node is PdfDictionary dictionary ? dictionary.Select(item => item.Value)
                : node is PdfArray array ? array : [];
            foreach (PdfObject child in children)
            {
                if (child is PdfReference reference)
                {
                    counts[reference.Id.Number] = counts.GetValueOrDefault(reference.Id.Number) + 1;
                }
                else if (child is PdfDictionary or PdfArray)
                {
                    stack.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// The images the page tree's own resources are known to reach.
    /// </summary>
    internal static HashSet<int> ImagesWithKnownUses(PdfDocument document, Dictionary<int, int> references)
    {
        List<PdfDictionary> nodes = [];
        HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance);
        for (int page = 0; page < document.Pages.Count; page++)
        {
            PdfDictionary? node = document.Pages[page].Dictionary;
            // Parent chains are followed for inherited resources, and the seen set stops a cyclic
            // chain.
            while (node != null && seen.Add(node))
            {
                nodes.Add(node);
                node = node.Get(ParentKey)?.Resolve() as PdfDictionary;
            }
        }

        Dictionary<int, int> found = [];
        HashSet<int> walked = [], images = [], unknown = [];
        HashSet<(int Number, bool Annots)> visited = [];
        foreach (PdfDictionary node in nodes)
        {
            Sweep(node[PdfName.Resources], true, 0, true);
        }
        foreach (PdfDictionary node in nodes)
        {
            Sweep(node[PdfName.Resources], true, 0, false);
        }
        // An image reached through any unknown use is dropped, even when it was also found.
        images.ExceptWith(unknown);
        return images;

        // Walks a resources dictionary (resources true) or an /XObject dictionary, and the
        // resources of every form it holds. The counting pass counts each image reference once
        // per indirect holder; the second sorts each image reached into images, when every
        // reference the file holds to it was found, or unknown.
        void Sweep(PdfObject? value, bool resources, int depth, bool counting)
        {
            // A tree deeper than this is left unwalked, so its images are never found and stay
            // out of images.
            if (depth > 64)
            {
                return;
            }
            if (value is PdfReference holder && !visited.Add((holder.Id.Number, counting)))
            {
                return;
            }
            if (value?.Resolve() is not PdfDictionary dictionary)
            {
                return;
            }
            if (resources)
            {
                Sweep(dictionary[PdfName.XObject], false, depth + 1, counting);
                return;
            }
            foreach (var (_, entry) in dictionary)
            {
                // An XObject held by value has no number and no other user.
                if (entry is not PdfReference reference || reference.Resolve() is not PdfStream stream)
                {
                    continue;
                }
                int number = reference.Id.Number;
                PdfName? kind = stream.Dictionary.GetName(Subtype);
                if (PdfName.Of("Image").Equals(kind))
                {
                    if (counting)
                    {
                        found[number] = found.GetValueOrDefault(number) + 1;
                    }
                    else if (found.GetValueOrDefault(number) == references.GetValueOrDefault(number))
                    {
                        images.Add(number);
                    }
                    else
                    {
                        unknown.Add(number);
                    }
                }
                else if (Form.Equals(kind) && (!counting || walked.Add(number)) && visited.Add((number, counting)))
                {
                    Sweep(stream.Dictionary[PdfName.Resources], true, depth + 1, counting);
                }
            }
        }
    }

    /// <summary>
    /// Replaces the image with a cropped copy drawn through a form, when that copy is smaller; returns the bytes saved.
    /// </summary>
    static long? Crop(PdfFile file, int number, PdfStream original, UnitArea area, PdfOptimizeOptions options, Dictionary<int, int> references)
    {
        PdfDictionary dictionary = original.Dictionary;
        if ((dictionary.Get(ImageMask) is PdfBoolean imageMask && imageMask.Value) || dictionary.ContainsKey(Mask))
        {
            return null;
        }

        PdfStream? alpha = null;
        PdfStream source = original;
        if (!dictionary.ContainsKey(SMask))
        {
            alpha = null;
        }
        else if (dictionary[SMask] is not PdfReference matte || references.GetValueOrDefault(matte.Id.Number) != 1 || matte.Resolve() is not PdfStream candidate)
        {
            // A soft mask held by value, or referenced more than once, is left alone. Cropping it
            // would change what its other users show.
            return null;
        }
        else
        {
            alpha = candidate;
            PdfDictionary kept = [];
            foreach (var (key, value) in dictionary)
            {
                if (!key.Equals(SMask))
                {
                    kept[key] = value;
                }
            }
            // The soft mask is decoded on its own, so the colour samples are decoded from a copy
            // without it.
            source = new PdfStream(kept, original.RawData);
        }
        if (!TryDecode(source, out ImageFrame decoded))
        {
            return null;
        }
        ImageFrame? colour = null;
        // The mask must match the image's size so that one crop rectangle fits both.
        if (alpha is not null && (!TryDecode(alpha, out colour) || colour.Width != decoded.Width || colour.Height != decoded.Height))
        {
            return null;
        }

        // One extra pixel on each side absorbs rounding, clamped to the image. With width 400 and
        // area 0.25 to 0.75, this gives columns 99 to 301, a width of 202.
        int left = Math.Clamp((int)Math.Floor(area.Left * decoded.Width) - 1, 0, decoded.Width);
        int right = Math.Clamp((int)Math.Ceiling(area.Right * decoded.Width) + 1, 0, decoded.Width);
        // Area y grows upward while sample rows grow downward, hence 1 - Top for the first row.
        int top = Math.Clamp((int)Math.Floor((1 - area.Top) * decoded.Height) - 1, 0, decoded.Height);
        int bottom = Math.Clamp((int)Math.Ceiling((1 - area.Bottom) * decoded.Height) + 1, 0, decoded.Height);
        int width = right - left, height = bottom - top;
        // A crop is only worth it when it removes more than 5% of the pixels. A 980 by 980 crop of
        // a 1000 by 1000 image keeps 960400 pixels, more than 950000, so it is skipped.
        if (width <= 0 || height <= 0 || (long)width * height > 0.95 * decoded.Width * decoded.Height)
        {
            return null;
        }

        PdfIndirectObjects objects = file.Objects;
        PdfResourceWriter writer = new(objects);
        List<int> written = [];
        // Only objects this call added are removed. The original is replaced last, so undoing
        // leaves the file as it was.
        long? Undo()
        {
            foreach (int added in written)
            {
                objects.Remove(added);
            }
            return null;
        }
        try
        {
            ImageFrame cropped = CropFrame(decoded, left, top, width, height);
            PdfReference image = writer.Write(IsJpeg(dictionary)
                ? JpegEncoder.ToXObject(cropped, options.JpegQuality)
                : PdfImages.ToXObject(cropped, null));
            written.Add(image.Id.Number);
            if (objects[image.Id] is not PdfStream replacement)
            {
                return Undo();
            }

            CarryOver(dictionary, replacement.Dictionary);
            long before = original.RawLength;
            long after = replacement.RawLength;
            if (alpha is not null)
            {
                PdfReference mask = writer.Write(PdfImages.ToXObject(CropFrame(colour!, left, top, width, height), null));
                written.Add(mask.Id.Number);
                if (objects[mask.Id] is not PdfStream alphaReplacement)
                {
                    return Undo();
                }
                // The mask is encoded anew, so its Matte is copied from the old mask.
                if (alpha.Dictionary[PdfName.Of("Matte")] is { } matteValue)
                {
                    alphaReplacement.Dictionary[PdfName.Of("Matte")] = matteValue;
                }
                replacement.Dictionary[SMask] = mask;
                before += alpha.RawLength;
                after += alphaReplacement.RawLength;
            }

            // The form's BBox is the unit square, and this matrix places the cropped pixels
            // exactly where they sat inside the original image's unit square, so a page that
            // paints the form with the image's old matrix shows the same pixels. Rows run top-down
            // in image space, so the y offset is 1 - bottom/height: with height 1000, top 200 and
            // bottom 800, the offset is 0.2 and the y scale is 0.6.
            string content = string.Create(CultureInfo.InvariantCulture,
                $"q {width / (double)decoded.Width:0.##########} 0 0 {height / (double)decoded.Height:0.##########} {left / (double)decoded.Width:0.##########} {1 - bottom / (double)decoded.Height:0.##########} cm /Im1 Do Q\n");
            PdfDictionary form = new()
            {
                [TypeKey] = PdfName.XObject,
                [PdfName.Subtype] = DocumentNames.Form,
                [DocumentNames.BBox] = new PdfRectangle(0, 0, 1, 1).ToPdfArray(),
                [PdfName.Resources] = new PdfDictionary { [PdfName.XObject] = new PdfDictionary { [PdfName.Of("Im1")] = image } },
            };
            PdfStream xobject = writer.CreateStream(form, Encoding.ASCII.GetBytes(content));
            after += xobject.RawLength;
            // The form stream's bytes count too, and an equal size is no gain.
            if (after >= before)
            {
                return Undo();
            }

            // The form takes over the image's own object number, so every reference to the image
            // now draws the form. This is why only images whose every use is known get here.
            objects.Set(number, xobject);
            return before - after;
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or NotSupportedException)
        {
            return Undo();
        }
    }

    internal static ImageFrame CropFrame(ImageFrame frame, int left, int top, int width, int height)
    {
        int channels = frame.ComponentCount * frame.BitsPerComponent;
        ReadOnlySpan<byte> source = frame.Samples.Span;
        // Channels is bits per pixel, and rows are rounded up to whole bytes. A 1-bit image 10
        // pixels wide needs 2 bytes per row.
        int destinationRow = (int)(((long)width * channels + 7) / 8);
        byte[] samples = new byte[destinationRow * height];
        for (int row = 0; row < height; row++)
        {
            ReadOnlySpan<byte> from = source.Slice((top + row) * frame.RowBytes, frame.RowBytes);
            Span<byte> to = samples.AsSpan(row * destinationRow, destinationRow);
            if (channels % 8 == 0)
            {
                from.Slice(left * channels / 8, width * channels / 8).CopyTo(to);
                continue;
            }
            // Packed samples are copied bit by bit, most significant bit first. The buffer starts
            // zeroed, so only set bits are written and the row padding stays zero.
            long point = (long)left * channels;
            for (int bit = 0; bit < width * channels; bit++, point++)
            {
                if ((from[(int)(point >> 3)] >> (7 - (int)(point & 7)) & 1) != 0)
                {
                    to[bit >> 3] |= (byte)(0x80 >> (bit & 7));
                }
            }
        }
        return new ImageFrame(width, height, frame.Format, frame.BitsPerComponent, samples) { IccProfile = frame.IccProfile };
    }

    /// <summary>
    /// Shrinks <paramref name="document"/> until it writes no more bytes than <paramref name="maxBytes"/> — after the
    /// lossless <see cref="Optimize(PdfDocument, PdfOptimizeOptions?)"/> pass, and only as much to the images as that needed.
    /// </summary>
    public static PdfShrinkResult ToSize(PdfDocument document, long maxBytes, PdfShrinkOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        options ??= new PdfShrinkOptions();

        PdfOptimizeResult? optimization = options.Optimize is { } optimize ? Optimize(document, optimize) : null;
        byte[] streams = optimization?.Data ?? document.ToArray(PdfDocumentSaveOptions.Optimized);
        PdfShrinkResult result = new(streams, streams.Length <= maxBytes, 1, 0) { Optimization = optimization };

        if (result.TargetReached)
        {
            return result;
        }

        // Encryption is only checked once the lossless save has missed the target.
        PdfSecurityInfo? encryption = document.File.Security;
        if (encryption is not null && !encryption.HasOwnerAccess && (encryption.Permissions & PdfPermissions.Modify) == 0)
        {
            return result with { ImagesSkippedReason = ShrinkNoModify };
        }

        // An empty list means a single pass with no JPEG. Otherwise qualities run from highest to
        // lowest, so the first one to fit keeps the best quality.
        int?[] qualities = options.JpegQualities.Count == 0
            ? [null]
            : options.JpegQualities.Distinct().OrderDescending().Select(q => (int?)q).ToArray();
        // Scales of 1 or more are ignored, and the largest scale is tried first.
        foreach (double scale in options.Scales.Where(s => s < 1).OrderDescending())
        {
            foreach (int? quality in qualities)
            {
                using PdfDocument work = PdfDocument.Open(streams, new PdfOpenOptions { Limits = document.File.Limits });
                var (resampled, fromJpeg) = Resample(work, scale, options.MinimumPixels, quality);
                if (resampled == 0)
                {
                    // Nothing shrank at this scale and quality, so the next, lower quality is
                    // tried before the next, smaller scale.
                    continue;
                }
                byte[] smaller = work.ToArray(PdfDocumentSaveOptions.Optimized);
                // Only a smaller output replaces the result. When the target is never reached, the
                // smallest file found is returned with TargetReached false.
                if (smaller.Length < result.Size)
                {
                    result = new PdfShrinkResult(smaller, smaller.Length <= maxBytes, scale, resampled)
                    {
                        JpegQuality = fromJpeg == 0 ? null : quality,
                        Optimization = optimization,
                    };
                    if (result.TargetReached)
                    {
                        return result;
                    }
                }
                if (fromJpeg == 0)
                {
                    // Nothing in this file is continuous-tone, so a different JPEG quality is the same file.
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Writes <paramref name="output"/> with <paramref name="input"/> made smaller than <paramref name="maxBytes"/>. The original is kept.
    /// </summary>
    public static async Task<PdfShrinkResult> ToSizeAsync(string input, string output, long maxBytes, PdfShrinkOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);

        await using PdfDocument document = await PdfDocument.OpenAsync(input, cancellationToken: cancellationToken).ConfigureAwait(false);
        PdfShrinkResult result = ToSize(document, maxBytes, options);
        // The output is written even when the target was not reached.
        await File.WriteAllBytesAsync(output, result.Data, cancellationToken).ConfigureAwait(false);
        return result;
    }

    internal static (int Resampled, int FromJpeg) Resample(PdfDocument document, double scale, int minimumPixels, int? jpegQuality = null)
    {
        PdfIndirectObjects objects = document.File.Objects;
        int count = 0, fromJpeg = 0;
        foreach (PdfImageInfo image in document.FindImages())
        {
            // Each side is held at minimumPixels or more. An image that cannot shrink on both
            // sides is skipped: 100 by 40 at scale 0.5 with a minimum of 48 gives a height of 48,
            // which is not below 40.
            int width = Math.Max(minimumPixels, (int)Math.Round(image.Width * scale));
            int height = Math.Max(minimumPixels, (int)Math.Round(image.Height * scale));
            if (width >= image.Width || height >= image.Height ||
                objects[image.Reference.Id] is not PdfStream original || !TryDecode(original, out ImageFrame decoded))
            {
                continue;
            }
            // A continuous-tone image is worth what JPEG buys even when it did not arrive as JPEG: a Flate page of
            // photographs gains nothing from being resampled into lossless *Flate*.
            bool asJpeg = jpegQuality is not null && (IsJpeg(original.Dictionary) || IsContinuousTone(decoded));
            PdfImageXObject encoded;
            try
            {
                encoded = asJpeg
                    ? JpegEncoder.ToXObject(Resampler.Resample(decoded, width, height), jpegQuality!.Value)
                    : PdfImages.ToXObject(decoded, new() { MaxWidth = width, MaxHeight = height });
            }
            catch (InvalidDataException)
            {
                // Colour management with a profile this reader refuses rejects the whole conversion, so that image is left as it is.
                continue;
            }
            // ReplaceImage commits the replacement itself, so the live object is read back afterwards.
            document.ReplaceImage(image, encoded, PdfImageFit.Stretch);
            if (objects[image.Reference.Id] is PdfStream replacement)
            {
                // Replacing a stream overwrites its dictionary wholesale, so what the encoder cannot have produced — the
                // /Decode polarity, the soft mask — is carried over from the original.
                if (replacement.RawData.Length >= original.RawData.Length)
                {
                    // An image that came out no smaller than it went in is not an improvement, and writing it would add bytes:
                    // the original's stored bytes are put straight back, untouched.
                    objects.Set(image.Reference.Id.Number, original);
                    continue;
                }
                CarryOver(original.Dictionary, replacement.Dictionary);
            }
            count++;
            fromJpeg += asJpeg ? 1 : 0;
        }
        return (count, fromJpeg);
    }

    static bool IsJpeg(PdfDictionary dictionary) =>
        dictionary.Get(PdfName.Filter) is PdfName name ? name == PdfName.DCTDecode
        : dictionary.Get(PdfName.Filter) is PdfArray { Count: > 0 } names && names[^1].Resolve() is PdfName last && last == PdfName.DCTDecode;

    /// <summary>
    /// Whether <paramref name="frame"/> is continuous-tone, by sampling a bounded number of pixels.
    /// </summary>
    internal static bool IsContinuousTone(ImageFrame frame)
    {
        if (frame.BitsPerComponent != 8 || frame.Format == ImagePixelFormat.Indexed || frame.Width < 8 || frame.Height < 8)
        {
            return false;
        }
        ReadOnlySpan<byte> samples = frame.Samples.Span;
        int channels = frame.ComponentCount;
        long total = (long)frame.Width * frame.Height;
        // About 4096 pixels are sampled whatever the size. A 1000 by 1000 frame is read every 244
        // pixels.
        long step = Math.Max(1, total / 4096);
        // More distinct values than this limit means continuous tone.
        int limit = frame.Format == ImagePixelFormat.Gray ? 64 : 256;
        HashSet<int> colours = [];
        for (long point = 0; point < total; point += step)
        {
            int at = (int)(point / frame.Width * frame.RowBytes + point % frame.Width * channels);
            int colour = 0;
            for (int channel = 0; channel < channels; channel++)
            {
                // Up to four 8-bit channels pack into one int with no collisions.
                colour = colour << 8 | samples[at + channel];
            }
            if (colours.Add(colour) && colours.Count > limit)
            {
                return true;
            }
        }
        return false;
    }

    internal static void CarryOver(PdfDictionary original, PdfDictionary stored)
    {
        foreach (PdfName key in KeptEntries)
        {
            // Entries the encoder wrote win, and only missing ones are copied.
            if (original[key] is { } value && !stored.ContainsKey(key))
            {
                stored[key] = value;
            }
        }
        // An original colour space array is put back when it names the same pixel format as the one the encoder wrote.
        if (original.Get(ColorSpace) is PdfArray && original[ColorSpace] is { } originalSpace &&
            ColorFormat(original.Get(ColorSpace)) is { } asProduced && ColorFormat(stored.Get(ColorSpace)) == asProduced)
        {
            stored[ColorSpace] = originalSpace;
        }
    }

    /// <summary>
    /// Whether <paramref name="decoded"/> is CMYK with a passthrough <c>Decode</c> and <paramref name="decode"/> is the
    /// inverting array <c>[1 0 1 0 1 0 1 0]</c>.
    /// </summary>
    static bool IsInvertedAdobeCmyk(ImageFrame decoded, PdfObject? decode) => decoded.Format == ImagePixelFormat.Cmyk &&
        decoded.Passthrough?.Decode is { Count: 8 } && decode is PdfArray { Count: 8 } array &&
        array.Select((value, i) => value.Resolve() is PdfInteger or PdfReal && value.AsNumber() == (i % 2 == 0 ? 1 : 0)).All(ok => ok);
}
