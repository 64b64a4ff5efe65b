using System.Security.Cryptography;
using System.Text;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A catalogue image together with where it is used.
/// </summary>
public sealed class PdfImageInfo
{
    internal PdfImageInfo(
        PdfReference reference,
        PdfStream stream,
        IReadOnlyList<int> pages)
    {
        Reference = reference;

        PdfDictionary dictionary = stream.Dictionary;
        Width = dictionary.GetInt(DocumentNames.Width, 0);
        Height = dictionary.GetInt(DocumentNames.Height, 0);
        BitsPerComponent = dictionary.GetInt(PdfName.BitsPerComponent, 0);
        // A colour space held by reference is not resolved and gives null; for an array, the first
        // entry gives the family when it is a name.
        ColorSpace = dictionary.Get(PdfName.Of("ColorSpace")) switch
        {
            PdfName name => name.ToString(),
            PdfArray { Count: > 0 } space => space.Get(0) is PdfName kind ? kind.ToString() : null,
            _ => null
        };

        Filters = dictionary.Get(PdfName.Filter) switch
        {
            PdfName single => new[] { single.ToString() },
            PdfArray many => many.Select(f => f.Resolve()).OfType<PdfName>().Select(n => n.ToString()).ToArray(),
            _ => Array.Empty<string>()
        };

        ByteCount = stream.RawData.Length;
        // The hash covers the encoded bytes, so the same pixels encoded differently give different
        // hashes.
        ContentHash = Convert.ToHexStringLower(SHA256.HashData(stream.RawData.Span));
        PageIndices = pages;
    }

    /// <summary>
    /// The reference the image is stored under; useful for keying per-image state.
    /// </summary>
    public PdfReference Reference { get; }

    public int Width { get; }
    public int Height { get; }
    public int BitsPerComponent { get; }

    /// <summary>
    /// The colour space family (for example <c>/DeviceRGB</c>), when written simply.
    /// </summary>
    public string? ColorSpace { get; }

    /// <summary>
    /// The filters applied to the raw data, in application order.
    /// </summary>
    public IReadOnlyList<string> Filters { get; }

    /// <summary>
    /// The byte count of the stored (encoded) data.
    /// </summary>
    public int ByteCount { get; }

    /// <summary>
    /// A stable hash of the stored (encoded) data; two images with one hash are the same bytes.
    /// </summary>
    public string ContentHash { get; }

    /// <summary>
    /// The indices of the pages whose resources draw this image, ascending.
    /// </summary>
    public IReadOnlyList<int> PageIndices { get; }

    public override string ToString()
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Image {Reference.Id} {Width}x{Height} on {PageIndices.Count} page(s)");
}

/// <summary>
/// Finds every image stream the pages draw and puts another image in the place of one, under
/// the same object number.
/// </summary>
internal static class PdfImageReplacer
{
    // The deepest a chain of nested form xobjects is followed: a form can show another, which can
    // show a third, but no document is built that deep, and a cyclic one is worth no infinite walk.
    private const int MaxFormDepth = 16;

    /// <summary>
    /// The images the pages' resources draw, directly or through form xobjects: every distinct
    /// image once, in order of first use in the pages.
    /// </summary>
    public static IReadOnlyList<PdfImageInfo> Find(PdfDocument document)
    {
        var order = new List<int>();
        var found = new Dictionary<int, (PdfReference Reference, PdfStream Stream, SortedSet<int> Pages)>();

        for (int index = 0; index < document.Pages.Count; index++)
        {
            // Resources may be inherited from an ancestor in the page tree.
            PdfDictionary? resources = Cos.Inherited(document.Pages[index].Dictionary, PdfName.Resources)?.Resolve() as PdfDictionary;
            // A fresh set per page, so a form shared by pages is walked for each page and every
            // page gets recorded. Within one page, a form is walked at most once, which also stops
            // cycles.
            Visit(resources, index, 0, new HashSet<int>(), order, found);
        }

        var images = new List<PdfImageInfo>();
        // The pages come from a SortedSet, so PageIndices are ascending and free of repeats.
        images.AddRange(order.Select(n => new PdfImageInfo(found[n].Reference, found[n].Stream, found[n].Pages.ToArray())));

        return images;
    }

    /// <summary>
    /// Replaces an image, on every page that draws it, by another image; see
    /// <see cref="PdfPage.ReplaceImage"/> for what that means with the page's proportions.
    /// </summary>
    public static void Replace(PdfDocument document, PdfImageInfo image, PdfImageXObject replacement, PdfImageFit fit)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(replacement);
        // The reference must come from this file; its number is reused below.
        if (!ReferenceEquals(image.Reference.Resolver, document.File))
        {
            throw new ArgumentException("The image belongs to another document.", nameof(image));
        }

        PdfIndirectObjects catalogue = document.File.Objects;

        // The image becomes a new stream of the catalogue and the old number takes it, so every page that
        // draws the image draws what takes its place.
        var resources = new PdfResourceWriter(catalogue);
        // The replacement first gets a number of its own.
        PdfReference source = resources.Write(replacement);

        int number = image.Reference.Id.Number;
        if (fit == PdfImageFit.Stretch)
        {
            // Stretch puts the new stream under the old number and frees the temporary one. The
            // new image fills the old unit square whatever its proportions.
            catalogue.Set(number, catalogue[source.Id]);
            catalogue.Remove(source.Id.Number);
            return;
        }

        // Letterbox the new image inside the old one's unit square. The image is drawn by a form of the
        // same number, so the marks already in a content stream reach it.
        double pageRatio = image.Height > 0 ? (double)image.Width / image.Height : 1.0;
        double imageRatio = (double)replacement.Width / replacement.Height;
        double horizontalOffset = 0.0;
        double verticalOffset = 0.0;
        double horizontalScale = 1.0;
        double verticalScale = 1.0;
        if (imageRatio > pageRatio)
        {
            verticalScale = pageRatio / imageRatio;
            verticalOffset = (1.0 - verticalScale) / 2;
        }
        else
        {
            horizontalScale = imageRatio / pageRatio;
            horizontalOffset = (1.0 - horizontalScale) / 2;
        }

        // Invariant culture keeps the decimal point a '.', as content streams need; up to six
        // decimals are written.
        string mark = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"q {horizontalScale:0.######} 0 0 {verticalScale:0.######} {horizontalOffset:0.######} {verticalOffset:0.######} cm /Im1 Do Q\n");

        var form = new PdfDictionary
        {
            [PdfName.Type] = PdfName.XObject,
            [PdfName.Subtype] = DocumentNames.Form,
            [DocumentNames.BBox] = new PdfRectangle(0, 0, 1, 1).ToPdfArray(),
            [PdfName.Resources] = new PdfDictionary
            {
                [PdfName.XObject] = new PdfDictionary { [PdfName.Of("Im1")] = source }
            }
        };
        // The old number now holds the form. The new image keeps its own number, because the
        // form's /Im1 refers to it.
        catalogue.Set(number, resources.CreateStream(form, Encoding.ASCII.GetBytes(mark)));
    }

    private static void Visit(
        PdfDictionary? resources,
        int page,
        int depth,
        HashSet<int> forms,
        List<int> order,
        Dictionary<int, (PdfReference Reference, PdfStream Stream, SortedSet<int> Pages)> found)
    {
        PdfDictionary? xobjects = resources?.GetDictionary(PdfName.XObject);
        if (xobjects is null || depth > MaxFormDepth)
        {
            return;
        }

        foreach (var (_, entry) in xobjects)
        {
            // Direct xobject entries are skipped: without a number they cannot be listed or
            // replaced.
            if (entry is not PdfReference reference || reference.Resolve() is not PdfStream stream)
            {
                continue;
            }

            PdfName? subtype = stream.Dictionary.GetName(PdfName.Subtype);
            if (DocumentNames.Image.Equals(subtype))
            {
                if (!found.TryGetValue(reference.Id.Number, out var seen))
                {
                    seen = (reference, stream, new SortedSet<int>());
                    found[reference.Id.Number] = seen;
                    order.Add(reference.Id.Number);
                }

                seen.Pages.Add(page);
            }
            else if (DocumentNames.Form.Equals(subtype)
                     && forms.Add(reference.Id.Number))
            {
                Visit(stream.Dictionary.GetDictionary(PdfName.Resources), page, depth + 1, forms, order, found);
            }
        }
    }
}
