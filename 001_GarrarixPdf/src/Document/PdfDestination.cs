using System.Globalization;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A place in a document that a link, a bookmark or an open action goes to: a page with the way it fits
/// the window (an explicit destination), or the name of one kept in the document's named destinations.
/// </summary>
public sealed class PdfDestination
{
    private static readonly PdfName FitR = PdfName.Of("FitR");
    private static readonly PdfName FitB = PdfName.Of("FitB");
    private static readonly PdfName FitBH = PdfName.Of("FitBH");
    private static readonly PdfName FitBV = PdfName.Of("FitBV");

    private PdfDestination(string? name, int pageIndex, PdfFit fit)
    {
        Name = name;
        PageIndex = pageIndex;
        Fit = fit;
    }

    /// <summary>The name of a named destination; <see langword="null"/> for an explicit one.</summary>
    public string? Name { get; }

    /// <summary>Whether this is a named destination, to be looked up in
    /// <see cref="PdfDocument.NamedDestinations"/>.</summary>
    public bool IsNamed => Name is not null;

    /// <summary>The zero-based index of the page; -1 for a named destination or a page that is not in the
    /// document.</summary>
    public int PageIndex { get; }

    /// <summary>How the page fits the window.</summary>
    public PdfFit Fit { get; }

    /// <summary>The left edge, in user space; <see langword="null"/> keeps the reader's.</summary>
    public double? Left { get; init; }

    /// <summary>The top edge, in user space; <see langword="null"/> keeps the reader's.</summary>
    public double? Top { get; init; }

    /// <summary>The right edge of a <see cref="PdfFit.Rectangle"/> destination.</summary>
    public double? Right { get; init; }

    /// <summary>The bottom edge of a <see cref="PdfFit.Rectangle"/> destination.</summary>
    public double? Bottom { get; init; }

    /// <summary>The zoom factor of a <see cref="PdfFit.Position"/> destination (1 is 100%); <see langword="null"/>
    /// keeps the reader's.</summary>
    public double? Zoom { get; init; }

    /// <summary>A destination that follows the named destination <paramref name="name"/>.</summary>
    public static PdfDestination Named(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        return new PdfDestination(name, -1, PdfFit.Page);
    }

    /// <summary>The page <paramref name="page"/>, fitted as <paramref name="fit"/>.</summary>
    public static PdfDestination ToPage(PdfPage page, PdfFit fit = PdfFit.Page)
    {
        ArgumentNullException.ThrowIfNull(page);
        return new PdfDestination(null, page.Index, fit);
    }

    /// <summary>A position on the page <paramref name="page"/> at a zoom factor (/XYZ); a value left
    /// <see langword="null"/> keeps the reader's.</summary>
    public static PdfDestination At(PdfPage page, double? left = null, double? top = null, double? zoom = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        return new PdfDestination(null, page.Index, PdfFit.Position) { Left = left, Top = top, Zoom = zoom };
    }

    /// <summary>
    /// Reads a destination: a name or a string (a named destination), an array whose first element is a
    /// page, or a dictionary holding one under /D. Returns <see langword="null"/> for anything else.
    /// </summary>
    public static PdfDestination? Read(PdfDocument document, PdfObject? value)
    {
        ArgumentNullException.ThrowIfNull(document);
        switch (value?.Resolve())
        {
            case PdfName name:
                return new PdfDestination(name.ToString(), -1, PdfFit.Page);
            case PdfString text:
                return new PdfDestination(text.ToText(), -1, PdfFit.Page);
            case PdfDictionary dictionary when dictionary.Get(DocumentNames.D) is { } inner && inner.Resolve() is not PdfDictionary:
                return Read(document, inner);
            case PdfArray { Count: > 0 } array:
                return Explicit(document, array);
            default:
                return null;
        }
    }

    private static PdfDestination Explicit(PdfDocument document, PdfArray array)
    {
        // A page is given by reference in this document; a remote destination gives its number.
        var target = array[0];
        var index = target switch
        {
            PdfReference reference => document.Pages.FindByObjectNumber(reference.Id.Number)?.Index ?? -1,
            PdfInteger number when number.Value >= 0 && number.Value < document.Pages.Count => (int)number.Value,
            _ => -1,
        };
        var type = array.Count > 1 ? array[1]?.Resolve() as PdfName : null;
        double? At(int i) => i < array.Count && Cos.TryNumber(array[i], out var number) && double.IsFinite(number) ? number : null;
        if (ViewerNames.XYZ.Equals(type))
            return new PdfDestination(null, index, PdfFit.Position) { Left = At(2), Top = At(3), Zoom = At(4) is > 0 and var zoom ? zoom : null };
        if (ViewerNames.FitH.Equals(type))
            return new PdfDestination(null, index, PdfFit.Width) { Top = At(2) };
        if (ViewerNames.FitV.Equals(type))
            return new PdfDestination(null, index, PdfFit.Height) { Left = At(2) };
        if (FitR.Equals(type))
            return new PdfDestination(null, index, PdfFit.Rectangle) { Left = At(2), Bottom = At(3), Right = At(4), Top = At(5) };
        if (FitB.Equals(type))
            return new PdfDestination(null, index, PdfFit.BoundingBox);
        if (FitBH.Equals(type))
            return new PdfDestination(null, index, PdfFit.BoundingBoxWidth) { Top = At(2) };
        if (FitBV.Equals(type))
            return new PdfDestination(null, index, PdfFit.BoundingBoxHeight) { Left = At(2) };
        // /Fit, and a missing or unknown type, show the whole page.
        return new PdfDestination(null, index, PdfFit.Page);
    }

    /// <summary>
    /// The value stored in <paramref name="document"/>: a string for a named destination, else an array
    /// whose first element is the page's reference.
    /// </summary>
    /// <exception cref="InvalidOperationException">The page is not in <paramref name="document"/>.</exception>
    public PdfObject ToPdfObject(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (Name is not null)
            return new PdfString(Name);
        if (PageIndex < 0 || PageIndex >= document.Pages.Count || document.Pages[PageIndex].Reference is not { } page)
            throw new InvalidOperationException($"The destination's page {PageIndex + 1} is not in the document.");
        PdfObject Number(double? value) => value is { } v ? new PdfReal(v) : PdfNull.Instance;
        return Fit switch
        {
            PdfFit.Position => new PdfArray { page, ViewerNames.XYZ, Number(Left), Number(Top), Number(Zoom) },
            PdfFit.Width => new PdfArray { page, ViewerNames.FitH, Number(Top) },
            PdfFit.Height => new PdfArray { page, ViewerNames.FitV, Number(Left) },
            PdfFit.Rectangle => new PdfArray { page, FitR, Number(Left ?? 0), Number(Bottom ?? 0), Number(Right ?? 0), Number(Top ?? 0) },
            PdfFit.BoundingBox => new PdfArray { page, FitB },
            PdfFit.BoundingBoxWidth => new PdfArray { page, FitBH, Number(Top) },
            PdfFit.BoundingBoxHeight => new PdfArray { page, FitBV, Number(Left) },
            _ => new PdfArray { page, ViewerNames.Fit },
        };
    }

    /// <inheritdoc/>
    public override string ToString() => Name is not null
        ? "destination \"" + Name + "\""
        : string.Create(CultureInfo.InvariantCulture, $"page {PageIndex + 1} ({Fit})");
}
