using System.Text;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>The links on a page, <c>Link</c> annotations in geometric terms.</summary>
public sealed class PdfLinkCollection : IReadOnlyList<PdfLink>
{
    /// <summary>
    /// Count and the indexer each rebuild the list from the page's annotations, so positions follow
    /// the page's current state and every call allocates.
    /// </summary>
    private readonly PdfPage _page;

    internal PdfLinkCollection(PdfPage page) => _page = page;

    /// <summary>The number of links on the page.</summary>
    public int Count => Items().Count;

    /// <summary>The link at the specified zero-based position.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is outside the collection.</exception>
    public PdfLink this[int index] => Items()[index];

    /// <summary>Adds a link that opens a destination inside the document.</summary>
    /// <param name="area">The clickable rectangle, in user space.</param>
    /// <param name="destination">The destination to open.</param>
    /// <returns>The new link.</returns>
    public PdfLink Add(PdfRectangle area, PdfDestination destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        PdfAnnotation.CheckRectangle(area, nameof(area));
        var annotation = Create(area);
        // The destination is serialized against the page's own document.
        annotation[DocumentNames.Dest] = destination.ToPdfObject(_page.Document);
        return new PdfLink(_page.Annotations.Add(annotation));
    }

    /// <summary>Adds a link that opens a web address.</summary>
    /// <param name="area">The clickable rectangle, in user space.</param>
    /// <param name="uri">The address to open.</param>
    /// <returns>The new link.</returns>
    public PdfLink AddUri(PdfRectangle area, string uri)
    {
        ArgumentException.ThrowIfNullOrEmpty(uri);
        PdfAnnotation.CheckRectangle(area, nameof(area));
        var annotation = Create(area);
        // Ascii leaves only characters 33 to 126, so the ASCII encoding here loses nothing.
        annotation[DocumentNames.A] = new PdfDictionary
        {
            [PdfName.Type] = PdfName.Of("Action"),
            [DocumentNames.S] = AnnotationNames.URI,
            [AnnotationNames.URI] = new PdfString(Encoding.ASCII.GetBytes(Ascii(uri)), false),
        };
        return new PdfLink(_page.Annotations.Add(annotation));
    }

    /// <summary>Removes a link from the page.</summary>
    /// <returns><see langword="true"/> when the link was on the page.</returns>
    public bool Remove(PdfLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        return _page.Annotations.Remove(link.Annotation);
    }

    public IEnumerator<PdfLink> GetEnumerator() => Items().GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// A zero border width draws no frame around the clickable area.
    /// </summary>
    private static PdfDictionary Create(PdfRectangle area) => new()
    {
        [PdfName.Subtype] = DocumentNames.Link,
        [AnnotationNames.Rect] = area.ToPdfArray(),
        [AnnotationNames.Border] = new PdfArray([PdfInteger.Of(0), PdfInteger.Of(0), PdfInteger.Of(0)]),
        [PdfName.F] = PdfInteger.Of(4),                         // print it
    };

    // Percent-encoding is the form every PDF reader understands; typing non-ASCII
    // into the string would otherwise force us to choose an arbitrary encoding.
    internal static string Ascii(string uri)
    {
        // Fast path: text that is already printable ASCII with no spaces comes back unchanged,
        // with no allocation.
        if (uri.All(static c => c > ' ' && c < 127))
        {
            return uri;
        }
        var text = new StringBuilder(uri.Length + 16);
        // Four bytes is the longest UTF-8 encoding of one scalar value.
        Span<byte> buffer = stackalloc byte[4];
        // Runes keep surrogate pairs together, so a character outside the basic plane becomes one
        // escape sequence. For example, "é" becomes "%C3%A9".
        foreach (var rune in uri.EnumerateRunes())
        {
            // Space, control characters and DEL are escaped too, so a space becomes "%20". '%' is
            // inside the kept range, so an existing "%xx" sequence passes through untouched.
            if (rune.Value is > 32 and < 127)
            {
                text.Append((char)rune.Value);
                continue;
            }
            var count = rune.EncodeToUtf8(buffer);
            for (var i = 0; i < count; i++)
            {
                text.Append('%').Append(buffer[i].ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Only annotations with the Link subtype count. Each call wraps them in new PdfLink objects.
    /// </summary>
    private List<PdfLink> Items() =>
        [.. _page.Annotations
            .Where(static a => a.Subtype == "Link")
            .Select(static a => new PdfLink(a))];
}
