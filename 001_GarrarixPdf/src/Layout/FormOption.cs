namespace Garrarix.Pdf.Layout;

/// <summary>
/// One entry of a <see cref="FormFieldContent.ComboBox"/>, a <see cref="FormFieldContent.ListBox"/>
/// or a <see cref="FormFieldContent.RadioButtons"/> group: the <see cref="Value"/> the field holds, and the
/// <see cref="Text">text</see> the viewer shows for it.
/// </summary>
public sealed record FormOption(string Value, string Text)
{
    /// <summary>An option given as a bare string, its value and its text alike; from code without implicit conversions, use <see cref="FromString"/>.</summary>
    public static implicit operator FormOption(string value) => new(value, value);

    /// <summary>An option whose value and text are both <paramref name="value"/>.</summary>
    public static FormOption FromString(string value) => new(value, value);
}

/// <summary>
/// What a push button does when the reader presses it: open an address in the browser, POST the form to one,
/// or clear the form.
/// </summary>
public sealed record FormButtonAction
{
    /// <summary>The schemes <see cref="Open"/> takes.</summary>
    private static readonly string[] OpenSchemes = ["http", "https", "mailto", "ftp", "tel"];

    /// <summary>The schemes <see cref="Submit"/> takes.</summary>
    private static readonly string[] SubmitSchemes = ["http", "https", "mailto"];

    /// <summary>
    /// Private, so only Open, Submit and Reset build an action: Url is null exactly for Reset, and
    /// Format is Fdf for every kind but Submit.
    /// </summary>
    private FormButtonAction(FormButtonActionKind kind, string? url, FormSubmitFormat format)
    {
        Kind = kind;
        Url = url;
        Format = format;
    }

    /// <summary>The kind of action it is.</summary>
    public FormButtonActionKind Kind { get; }

    /// <summary>The address it opens or submits to, or <see langword="null"/> when <see cref="Kind"/> is <see cref="FormButtonActionKind.Reset"/>.</summary>
    public string? Url { get; }

    /// <summary>The format it submits. Actions other than <see cref="FormButtonActionKind.Submit"/> carry <see cref="FormSubmitFormat.Fdf"/>.</summary>
    public FormSubmitFormat Format { get; }

    /// <summary>Opens <paramref name="url"/> with the browser's handler -- a web page, an e-mail, a phone number.</summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="url"/> is not an absolute address with a scheme the viewer will open -- <c>http</c>,
    /// <c>https</c>, <c>mailto</c>, <c>ftp</c> or <c>tel</c>.
    /// </exception>
    public static FormButtonAction Open(string url) =>
        new(FormButtonActionKind.Open, Checked(url, OpenSchemes), FormSubmitFormat.Fdf);

    /// <summary>
    /// Posts the fields as <paramref name="format">the chosen format</paramref> to <paramref name="url"/> --
    /// a server, or an <c>mailto</c> that mails them.
    /// </summary>
    /// <remarks>
    /// Use <see cref="FormSubmitFormat.Xfdf"/> or <see cref="FormSubmitFormat.Html"/> when the server expects one. The
    /// FDF is the default.
    /// </remarks>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="format"/> is none of those.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="url"/> is not an absolute address with a scheme the viewer will submit to --
    /// <c>http</c>, <c>https</c> or <c>mailto</c>.
    /// </exception>
    public static FormButtonAction Submit(
        string url,
        FormSubmitFormat format = FormSubmitFormat.Fdf)
    {
        // This catches a value cast from an integer that names no member, such as
        // (FormSubmitFormat)99. It runs before the address check, so a bad format is reported even
        // when the address is bad too.
        if (!Enum.IsDefined(format))
            throw new ArgumentOutOfRangeException(nameof(format), format, "The format is FDF, XFDF or HTML.");

        return new FormButtonAction(
            FormButtonActionKind.Submit, Checked(url, SubmitSchemes), format);
    }

    /// <summary>Clears every field of the document's <c>AcroForm</c> to its default value.</summary>
    public static FormButtonAction Reset() =>
        new(FormButtonActionKind.Reset, null, FormSubmitFormat.Fdf);

    /// <summary><paramref name="url"/>, once it is known to be an absolute address whose scheme <paramref name="schemes"/> hold.</summary>
    private static string Checked(string url, string[] schemes)
    {
        // A null address throws ArgumentNullException, which is a kind of ArgumentException. Empty
        // or blank text throws before any parsing.
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        // A relative address such as /submit fails TryCreate with UriKind.Absolute. The scheme
        // comparison ignores case, so HTTPS passes as well as https.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
            !schemes.Contains(parsed.Scheme, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"\"{url}\" is not an absolute address with one of the schemes {string.Join(", ", schemes)}.",
                nameof(url));
        }

        // The string goes back as the caller wrote it, not in the parsed Uri's form.
        return url;
    }
}
