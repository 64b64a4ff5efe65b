using System.Collections.Generic;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A memo of the QR image path: decoding an image is the expensive step and a page can show the same picture
/// more than once, so a given image is decoded once and the answer is replayed afterwards. Keyed by object
/// identity.
/// </summary>
internal sealed class QrImageCache
{
    /// <summary>
    /// A null value marks an image decoded without result, so TryGet can succeed with null. Equal
    /// but distinct dictionaries get separate entries.
    /// </summary>
    private readonly Dictionary<PdfDictionary, (List<QrBitmapHit> Hits, int Upscale, int Skipped)?> _found = new(ReferenceEqualityComparer.Instance);

    /// <summary>The number of images decoded so far.</summary>
    public int Count => _found.Count;

    internal bool TryGet(PdfDictionary image, out (List<QrBitmapHit> Hits, int Upscale, int Skipped)? found) =>
        _found.TryGetValue(image, out found);

    internal void Add(PdfDictionary image, (List<QrBitmapHit> Hits, int Upscale, int Skipped)? found) => _found[image] = found;
}
