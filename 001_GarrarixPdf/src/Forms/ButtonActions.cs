using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// What pressing a button does (ISO 32000-2 § 12.6.4.10).
///
/// Only resetting the form, submitting it, opening a web address and going to a page are
/// provided.
/// </summary>
public abstract record PdfButtonAction
{
    // /Fields + /Flags on a Reset Form action: Exclude is the single flag there is,
    // and it turns /Fields into the list to leave alone rather than the list to reset.
    const int ExcludeFlag = 1;

    // /Flags on a Submit Form action (§ 12.7.5.3, table 238), the two that choose the layout:
    // without either the submitted data is FDF.
    const int ExportFormatFlag = 1 << 2;
    const int XfdfFlag = 1 << 5;
    const int SubmitPdfFlag = 1 << 8;   // the whole document as PDF rather than its field data
    /// <summary>
    /// Only types in this assembly can derive from it, so Read and ToPdfObject only ever meet the
    /// four kinds below.
    /// </summary>
    private protected PdfButtonAction() { }

    internal abstract PdfDictionary ToPdfObject(PdfDocument document);

    /// <summary>Reads an action dictionary back; <c>null</c> for a kind of action that is not offered.</summary>
    internal static PdfButtonAction Read(PdfDocument document, PdfDictionary action)
    {
        // The null-conditional lets a missing action dictionary fall through to the null check
        // below, as a missing /S does.
        var type = action?.GetName(DocumentNames.S);

        if (action is null || type is null)
            return null;

        if (type.Equals(FormNames.ResetForm))
        {
            // Entries whose name cannot be resolved are dropped. A missing /Fields leaves the list
            // null, which means the whole form is reset.
            var fields = action.GetArray(FormNames.Fields)?.Select(FieldTree.NameOf).OfType<string>().ToList();

            return new PdfResetFormAction
            {
                Fields = fields,
                Exclude = (action.GetInt(FormNames.Flags) & ExcludeFlag) != 0,
            };
        }

        if (type.Equals(FormNames.SubmitForm))
        {
            var flags = action.GetInt(FormNames.Flags);

            // A submission of the whole PDF, or of a chosen list of fields, is not offered.
            // /F comes either inside a file specification or as a plain string.
            if ((flags & SubmitPdfFlag) != 0 || action.ContainsKey(FormNames.Fields))
                return null;

            var url = action.Get(PdfName.F)?.Resolve() is PdfDictionary file ? FormCos.Text(file.Get(PdfName.F)) : FormCos.Text(action.Get(PdfName.F));

            // XFDF is tested first, so with both bits set the format is XFDF: flags 36 (4 | 32)
            // reads as Xfdf, not Html.
            var format = (flags & XfdfFlag) != 0 ? PdfSubmitFormat.Xfdf : (flags & ExportFormatFlag) != 0 ? PdfSubmitFormat.Html : PdfSubmitFormat.Fdf;

            // A Submit Form action with no readable address is reported as not offered rather than
            // returned with a null Url.
            return url is null ? null : new PdfSubmitFormAction(url, format);
        }

        if (type.Equals(AnnotationNames.URI))
        {
            var uri = FormCos.Text(action.Get(AnnotationNames.URI));

            return uri is null ? null : new PdfUriAction(uri);
        }

        // A GoTo whose destination cannot be read is treated like an unsupported action and yields
        // null.
        if (type.Equals(DocumentNames.GoTo) && PdfDestination.Read(document, action.Get(DocumentNames.D)) is { } destination)
            return new PdfGoToPageAction(destination);

        return null;
    }

    /// <summary>The schemes a link may open.</summary>
    static readonly HashSet<string> UriSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "http", "https", "mailto", "ftp", "tel",
    };

    // A form goes to a web address (http) or a mail one (mailto) and nowhere else.
    static readonly HashSet<string> SubmitSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "http", "https", "mailto",
    };

    /// <summary>
    /// Throws ArgumentException on an empty, relative or disallowed-scheme address. For actions
    /// this happens only when ToPdfObject runs, not when the record is built.
    /// </summary>
    private protected static PdfString AddressOf(string address, bool submit)
    {
        ArgumentException.ThrowIfNullOrEmpty(address);

        var schemes = submit ? SubmitSchemes : UriSchemes;

        // The address must parse as absolute, and its scheme is matched without regard to case
        // against the set chosen by submit.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || !schemes.Contains(uri.Scheme))
            throw new ArgumentException($"\"{address}\" is not an absolute address with one of the schemes {string.Join(", ", schemes)}.", nameof(address));

        // The scheme test above was made on the unconverted address; only the converted text is
        // written, as ASCII bytes.
        return new PdfString(System.Text.Encoding.ASCII.GetBytes(PdfLinkCollection.Ascii(address)));
    }

    private protected static PdfDictionary Dictionary(PdfName type)
    {
        // Every action written carries /Type /Action and its kind in /S; callers add the remaining
        // keys.
        return new()
        {
            { PdfName.Type, PdfName.Of("Action") },
            { DocumentNames.S, type },
        };
    }

    /// <param name="exclude">
    /// A listed field is left alone (<c>/Flags Exclude</c>) instead of being reset, the
    /// whole form being reset when no fields are given. The only flag a Reset action has.
    /// </param>
    private protected static int ResetFlags(bool exclude) => exclude ? ExcludeFlag : 0;

    /// <summary>The layout of submitted data: 0 is FDF (the default).</summary>
    private protected static int FlagsOf(PdfSubmitFormat format) => format switch
    {
        PdfSubmitFormat.Xfdf => XfdfFlag,
        PdfSubmitFormat.Html => ExportFormatFlag,
        _ => 0,
    };
}

/// <summary>
/// Clears the form: the named fields are set back to their default values,
/// every field being reset when none are given.
/// </summary>
public sealed record PdfResetFormAction : PdfButtonAction
{
    public IReadOnlyList<string> Fields { get; init; }

    /// <summary>Resets every field <i>but</i> the listed Fields.</summary>
    public bool Exclude { get; init; }

    public PdfResetFormAction() { }

    internal override PdfDictionary ToPdfObject(PdfDocument document)
    {
        var value = Dictionary(FormNames.ResetForm);

        // /Flags is written only together with /Fields. With no list, Exclude is not stored and
        // reads back as false.
        if (Fields is { } fields)
        {
            value[FormNames.Fields] = new PdfArray(fields.Select(f => (PdfObject)new PdfString(f)));
            value[FormNames.Flags] = PdfInteger.Of(ResetFlags(Exclude));
        }

        return value;
    }
}

/// <summary>
/// The layout of submitted form data: Forms Data Format, XML Forms Data Format or HTML form data.
/// </summary>
public enum PdfSubmitFormat
{
    Fdf,
    Xfdf,
    Html,
}

/// <summary>Sends the form to a web address (ISO 32000-2 § 12.7.5.3).</summary>
public sealed record PdfSubmitFormAction(string Url, PdfSubmitFormat Format = PdfSubmitFormat.Fdf) : PdfButtonAction
{
    internal override PdfDictionary ToPdfObject(PdfDocument document)
    {
        var value = Dictionary(FormNames.SubmitForm);

        // Only a URL is allowed: `/FS /URL` says how /F is to be read.
        value[PdfName.F] = new PdfDictionary { { FormNames.FS, FormNames.URL }, { PdfName.F, AddressOf(Url, true) } };
        // /Flags is always written, as 0 for FDF.
        value[FormNames.Flags] = PdfInteger.Of(FlagsOf(Format));

        return value;
    }
}

/// <summary>Opens a web address, typically from a link (ISO 32000-2 § 12.6.4.7).</summary>
public sealed record PdfUriAction(string Uri) : PdfButtonAction
{
    internal override PdfDictionary ToPdfObject(PdfDocument document)
    {
        var value = Dictionary(AnnotationNames.URI);

        value[AnnotationNames.URI] = AddressOf(Uri, false);

        return value;
    }
}

/// <summary>Goes to a page of this document (ISO 32000-2 § 12.6.4.8 / § 12.3.2.2).</summary>
public sealed record PdfGoToPageAction(PdfDestination Destination) : PdfButtonAction
{
    internal override PdfDictionary ToPdfObject(PdfDocument document)
    {
        // A positional record can be built with a null destination, so the check happens here,
        // before anything is written.
        ArgumentNullException.ThrowIfNull(Destination);

        var value = Dictionary(DocumentNames.GoTo);

        value[DocumentNames.D] = Destination.ToPdfObject(document);

        return value;
    }
}
