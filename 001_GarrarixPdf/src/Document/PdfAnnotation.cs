using System.Globalization;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A typed wrapper around a page's annotation dictionary.
/// </summary>
public sealed partial class PdfAnnotation
{
    internal PdfAnnotation(PdfPage page, PdfDictionary dictionary, PdfReference? reference)
    {
        Page = page;
        Dictionary = dictionary;
        Reference = reference;
    }

    /// <summary>
    /// Gets the page that contains this annotation.
    /// </summary>
    public PdfPage Page { get; }

    /// <summary>
    /// Gets the underlying annotation dictionary.
    /// </summary>
    public PdfDictionary Dictionary { get; }

    /// <summary>
    /// Gets the indirect object reference for this annotation when it has one.
    /// </summary>
    public PdfReference? Reference { get; }

    /// <summary>
    /// Gets the annotation type, such as <c>Text</c>, <c>Highlight</c> or <c>Square</c>.
    /// </summary>
    public string Subtype => Dictionary.GetName(PdfName.Subtype)?.ToString() ?? string.Empty;

    /// <summary>
    /// Gets or sets the annotation rectangle in unrotated page space.
    /// </summary>
    public PdfRectangle Rectangle
    {
        // When Cos.Rectangle yields null, the getter returns the default rectangle instead of
        // throwing. The setter would reject that value.
        get => Cos.Rectangle(Dictionary.Get(AnnotationNames.Rect))!.GetValueOrDefault();
        set
        {
            CheckRectangle(value, nameof(value));
            Dictionary[AnnotationNames.Rect] = value.ToPdfArray();
        }
    }

    /// <summary>
    /// Gets or sets the annotation contents, usually displayed by viewers as note text.
    /// </summary>
    public string? Contents
    {
        get => Cos.Text(Dictionary.Get(AnnotationNames.Contents));
        set => SetText(AnnotationNames.Contents, value);
    }

    /// <summary>
    /// Gets or sets its T (title) text, normally the author of a text annotation.
    /// </summary>
    public string? Author
    {
        get => Cos.Text(Dictionary.Get(DocumentNames.T));
        set => SetText(DocumentNames.T, value);
    }

    /// <summary>
    /// Gets or sets the annotation's NM (annotation name).
    /// </summary>
    public string? Name
    {
        get => Cos.Text(Dictionary.Get(AnnotationNames.NM));
        set => SetText(AnnotationNames.NM, value);
    }

    /// <summary>
    /// Gets or sets the modification date (M).
    /// </summary>
    public DateTimeOffset? Modified
    {
        get => PdfDates.Parse(Dictionary.Get(AnnotationNames.M));
        set => SetDate(AnnotationNames.M, value);
    }

    /// <summary>
    /// Gets or sets the creation date (CreationDate).
    /// </summary>
    public DateTimeOffset? Created
    {
        get => PdfDates.Parse(Dictionary.Get(AnnotationNames.CreationDate));
        set => SetDate(AnnotationNames.CreationDate, value);
    }

    /// <summary>
    /// Gets or sets the annotation flags, a bit field of <see cref="PdfAnnotationFlags"/>.
    /// </summary>
    public PdfAnnotationFlags Flags
    {
        get => (PdfAnnotationFlags)Dictionary.GetInt(PdfName.F, 0);
        set
        {
            // A missing F already reads back as 0, so removing the key keeps zero flags
            // round-tripping without writing an entry.
            if (value == 0)
            {
                Dictionary.Remove(PdfName.F);
            }
            else
            {
                Dictionary[PdfName.F] = PdfInteger.Of((int)value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the annotation's background/border colour from its C array.
    /// </summary>
    public PdfColor? Color
    {
        get => ReadColor(Dictionary.Get(AnnotationNames.C));
        set
        {
            if (value is null)
            {
                Dictionary.Remove(AnnotationNames.C);
            }
            else
            {
                Dictionary[AnnotationNames.C] = ColorArray(value.GetValueOrDefault(), nameof(value));
            }
        }
    }

    /// <summary>
    /// Gets or sets the optional content layer (OC) that controls whether this annotation is
    /// drawn, or null for an unconditional annotation.
    /// </summary>
    public PdfOptionalContent? Layer
    {
        get => PdfOptionalContent.Read(Page.Document, Dictionary[DocumentNames.OC]);
        set
        {
            if (value is null)
            {
                Dictionary.Remove(DocumentNames.OC);
                return;
            }
            // The check runs before the write, so a layer from another document throws and leaves
            // OC unchanged.
            value.CheckDocument(Page.Document, nameof(value));

            Dictionary[DocumentNames.OC] = value.Reference;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the annotation has a normal appearance stream.
    /// </summary>
    public bool HasAppearance => NormalAppearance(Dictionary) is not null;

    /// <summary>
    /// Gets a value indicating whether the Hidden flag is set.
    /// </summary>
    public bool IsHidden => (Flags & PdfAnnotationFlags.Hidden) != 0;

    /// <summary>
    /// Sets the normal appearance stream (AP/N) that renderers draw and removes the
    /// appearance state (AS).
    /// </summary>
    public void SetAppearance(PdfFormXObject appearance)
    {
        ArgumentNullException.ThrowIfNull(appearance);

        var reference = Page.Document.ResourceWriter.Write(appearance);
        // This replaces the whole AP dictionary, so any existing R or D entries are dropped along
        // with the old N.
        Dictionary[AnnotationNames.AP] =
            new PdfDictionary { [PdfName.N] = reference };
        // AS only selects among named states in an AP/N dictionary. Once AP/N is a single stream
        // there are no states left for it to pick.
        Dictionary.Remove(AnnotationNames.AS);
    }

    /// <summary>
    /// Returns a compact description, for example "Text on page 1".
    /// </summary>
    public override string ToString()
    {
        // Index is zero-based, so index 0 is shown as "page 1". The invariant culture keeps the
        // number format the same on every machine.
        return string.Create(CultureInfo.InvariantCulture, $"{Subtype} on page {Page.Index + 1}");
    }

    /// <summary>
    /// The colour a C array holds: one component is DeviceGray, three DeviceRGB, four DeviceCMYK. An empty
    /// array (transparent), any other length or a component that is not a number reads as
    /// <see langword="null"/>.
    /// </summary>
    internal static PdfColor? ReadColor(PdfObject? value)
    {
        if (value?.Resolve() is not PdfArray { Count: 1 or 3 or 4 } array)
        {
            return null;
        }

        Span<double> components = stackalloc double[array.Count];
        for (var i = 0; i < array.Count; i++)
        {
            if (!Cos.TryNumber(array.Get(i), out components[i]) || !double.IsFinite(components[i]))
            {
                return null;
            }

            components[i] = Math.Clamp(components[i], 0, 1);
        }

        var space = array.Count switch
        {
            1 => DeviceColorSpace.Gray,
            3 => DeviceColorSpace.Rgb,
            _ => DeviceColorSpace.Cmyk,
        };
        return space.Color(components);
    }

    internal static PdfArray ColorArray(PdfColor color, string parameter)
    {
        // Only device colour spaces with 1, 3 or 4 components are accepted. A two-component
        // colour, or any other colour space, is rejected before anything is written.
        if (color.ColorSpace is not DeviceColorSpace || (color.ComponentCount != 1
            && color.ComponentCount != 3 && color.ComponentCount != 4))
        {
            throw new ArgumentException(
                "An annotation colour must be a DeviceGray, DeviceRGB or DeviceCMYK colour.",
                parameter);
        }

        var array = new PdfArray();
        for (var i = 0; i < color.ComponentCount; i++)
        {
            // Components are rounded to four decimals, so 0.123456 is written as 0.1235.
            array.Add(new PdfReal(Math.Round(color[i], 4)));
        }

        return array;
    }

    internal static PdfStream? NormalAppearance(PdfDictionary annotation)
    {
        var appearance = annotation.GetDictionary(AnnotationNames.AP)?.Get(PdfName.N);
        if (appearance is PdfStream stream)
        {
            return stream;
        }

        if (appearance is not PdfDictionary states)
        {
            return null;
        }

        // Check boxes have named states; only the one selected by AS is shown.
        var state = annotation.GetName(AnnotationNames.AS);
        // When AP/N is a state dictionary, a missing AS or an AS with no matching stream yields
        // null. Callers then treat the annotation as having no appearance.
        return state is null ? null : states.Get(state) as PdfStream;
    }

    internal static void CheckRectangle(PdfRectangle value, string name)
    {
        // The comparisons are negated so that a NaN width or height also fails, because any
        // comparison with NaN is false. Infinity passes "> 0", which is why finiteness is checked
        // separately.
        if (!(value.Width > 0) || !(value.Height > 0)
            || !double.IsFinite(value.Width) || !double.IsFinite(value.Height))
        {
            throw new ArgumentException("The rectangle must have a positive, finite width and height.", name);
        }
    }

    /// <summary>
    /// Only null removes the key. An empty string is still stored as an empty PdfString.
    /// </summary>
    private void SetText(PdfName key, string? value)
    {
        if (value is null)
        {
            Dictionary.Remove(key);
        }
        else
        {
            Dictionary[key] = new PdfString(value);
        }
    }

    private void SetDate(PdfName key, DateTimeOffset? value)
    {
        if (value is null)
        {
            Dictionary.Remove(key);
        }
        else
        {
            Dictionary[key] = PdfDates.ToPdfString(value.GetValueOrDefault());
        }
    }
}
