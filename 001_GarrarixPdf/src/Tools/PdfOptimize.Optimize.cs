using Garrarix.Pdf.Document;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Tools;

public static partial class PdfOptimize
{
    /// <summary>
    /// Makes <paramref name="document"/> smaller, one named step at a time, and returns the smallest file the
    /// steps give. The steps run on a copy; the document itself is left as it is. When no step shrinks the file,
    /// the result keeps the file's own bytes (<see cref="PdfOptimizeResult.KeptOriginal"/>).
    /// </summary>
    /// <param name="document">The document.</param>
    /// <param name="options">The steps to run; <see cref="PdfOptimizeOptions.Default"/> when omitted.</param>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is <see langword="null"/>.</exception>
    public static PdfOptimizeResult Optimize(PdfDocument document, PdfOptimizeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        options ??= PdfOptimizeOptions.Default;
        document.Commit();
        byte[] original = AsItIs(document);
        long originalSize = document.File.Length > 0 ? document.File.Length : original.Length;
        var saved = new Dictionary<PdfOptimizeStep, long>();
        var skipped = new List<PdfOptimizeSkippedStep>();

        // Any rewrite changes the signed bytes, so a signed file keeps its own.
        if (IsSigned(document.File))
        {
            foreach (PdfOptimizeStep step in Enum.GetValues<PdfOptimizeStep>())
            {
                if (options.IsOn(step))
                    skipped.Add(new PdfOptimizeSkippedStep(step, "The file is signed, and rewriting it would break the signature."));
            }
            return new PdfOptimizeResult(original, originalSize) { KeptOriginal = true, SkippedSteps = skipped };
        }

        // An encrypted file is worked on as it was opened; any other on a copy of its bytes.
        bool copied = document.File.Security is null;
        PdfDocument work = copied ? PdfDocument.Open(original, new PdfOpenOptions { Limits = document.File.Limits }) : document;
        try
        {
            var counts = new StepCounts();
            PdfSecurityInfo? security = work.File.Security;
            bool mayModify = security is null || security.HasOwnerAccess || (security.Permissions & PdfPermissions.Modify) != 0;
            bool locked = work.File.IsLocked;

            // The steps that change what the document shows or carries.
            void Changing(PdfOptimizeStep step, Action run)
            {
                if (!options.IsOn(step))
                    return;
                if (!mayModify || locked)
                {
                    skipped.Add(new PdfOptimizeSkippedStep(step, NoModify));
                    return;
                }
                run();
            }

            Changing(PdfOptimizeStep.RemoveThumbnails, () => saved[PdfOptimizeStep.RemoveThumbnails] = RemoveThumbnails(work));
            if (options.RemoveMetadata && DeclaredConformance(work.File) is { } claimed)
                skipped.Add(new PdfOptimizeSkippedStep(PdfOptimizeStep.RemoveMetadata,
                    $"The file declares {claimed}, which requires its metadata."));
            else
                Changing(PdfOptimizeStep.RemoveMetadata, () => saved[PdfOptimizeStep.RemoveMetadata] = RemoveMetadata(work));
            Changing(PdfOptimizeStep.MergeFontSubsets, () =>
            {
                saved[PdfOptimizeStep.MergeFontSubsets] = MergeFontSubsets(work, out int merged);
                counts.FontsMerged += merged;
            });
            Changing(PdfOptimizeStep.CropImages, () => CropImages(work, options, saved, counts));
            if (options.ResampleImages || options.JpegImages)
            {
                if (!mayModify || locked)
                {
                    if (options.ResampleImages) skipped.Add(new PdfOptimizeSkippedStep(PdfOptimizeStep.ResampleImages, NoModify));
                    if (options.JpegImages) skipped.Add(new PdfOptimizeSkippedStep(PdfOptimizeStep.JpegImages, NoModify));
                }
                else
                    OptimizeImages(work, options, saved, counts);
            }

            // The lossless steps on the stored streams need their bytes, which a locked file does not give.
            const string Locked = "The file is encrypted and was opened without its password; its streams are kept as they are.";
            if (options.RemoveDuplicates)
            {
                if (locked)
                    skipped.Add(new PdfOptimizeSkippedStep(PdfOptimizeStep.RemoveDuplicates, Locked));
                else
                {
                    saved[PdfOptimizeStep.RemoveDuplicates] = RemoveDuplicateStreams(work.File, out int removed);
                    counts.Duplicates += removed;
                }
            }
            if (options.RecompressStreams)
            {
                if (locked)
                    skipped.Add(new PdfOptimizeSkippedStep(PdfOptimizeStep.RecompressStreams, Locked));
                else
                {
                    saved[PdfOptimizeStep.RecompressStreams] = RecompressStreams(work.File, out int recompressed);
                    counts.Recompressed += recompressed;
                }
            }

            byte[] best = Save(work, options, saved, skipped);
            // A result no smaller than the input gives the input back, byte for byte.
            bool keep = best.Length >= original.Length;
            return new PdfOptimizeResult(keep ? original : best, originalSize)
            {
                KeptOriginal = keep,
                BytesSaved = saved,
                SkippedSteps = skipped,
                ImagesCropped = counts.Cropped,
                ImagesResampled = counts.Resampled,
                ImagesReencoded = counts.Reencoded,
                FontsMerged = counts.FontsMerged,
                DuplicatesRemoved = counts.Duplicates,
                StreamsRecompressed = counts.Recompressed,
            };
        }
        finally
        {
            if (copied)
                work.Dispose();
        }
    }
}
