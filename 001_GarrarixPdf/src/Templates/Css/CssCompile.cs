using System.Text.RegularExpressions;
using Garrarix.Pdf.Files;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Svg;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>A picture a <c>url()</c> in a property value resolved to: a raster image with its orientation, or a
/// drawing for an <see cref="SvgDocument"/>.</summary>
internal sealed record CssPicture(PdfImageXObject? Image, ImageOrientation Orientation)
{
    /// <summary>The drawing of an SVG picture; a raster is represented by <see cref="Image"/> instead.</summary>
    public BoxDrawing Drawing { get; init; } = null!;
}

/// <summary>The pictures a style sheet can fetch through an <c>url()</c>, keyed by the resolved href; each one is
/// decoded the first time it is asked for and the result is kept.</summary>
internal sealed class CssPictures
{
    public CssPictures(IReadOnlyDictionary<string, ReadOnlyMemory<byte>?> data, IReadOnlyDictionary<string, string> refused,
                       IReadOnlyDictionary<string, string> failed, IReadOnlyDictionary<string, string> mediaTypes,
                       string sourceName)
    {
        _data = data; _refused = refused; _failed = failed; _mediaTypes = mediaTypes; _source = sourceName;
    }

    private readonly IReadOnlyDictionary<string, ReadOnlyMemory<byte>?> _data;
    private readonly IReadOnlyDictionary<string, string> _refused;
    private readonly IReadOnlyDictionary<string, string> _failed;
    private readonly IReadOnlyDictionary<string, string> _mediaTypes;
    private readonly string _source;

    // The result for each href: the picture, or the error code and message it turned into.
    private readonly IDictionary<string, (CssPicture?, string?, string?)> _decoded = new Dictionary<string, (CssPicture?, string?, string?)>(StringComparer.Ordinal);
    private readonly Lock _lock = new();

    /// <summary>
    /// Decoding happens while the lock is held, so each href is decoded only once even when several
    /// threads ask for it at the same time. A failure is cached as well, which means its warning
    /// text is built only once per href.
    /// </summary>
    public (CssPicture? Picture, string? ErrorCode, string? Error) Get(string href)
    {
        using Lock.Scope _ = _lock.EnterScope();
        if (!_decoded.TryGetValue(href, out (CssPicture?, string?, string?) result))
        {
            _decoded[href] = result = Decode(href);
        }
        return result;
    }

    private (CssPicture? Picture, string? ErrorCode, string? Error) Decode(string href)
    {
        // The shortened path is only used in the messages.
        var shown = DefaultPdfFileProvider.Shorten(href);

        // The checks run in a fixed order: refused, then failed, then missing. An href that was
        // both refused and read reports the refusal.
        if (_refused.TryGetValue(href, out var refusal))
            return (null, "AXT0123", $"url(\"{shown}\") is refused by the resolver: {refusal}");
        if (_failed.TryGetValue(href, out var ioError))
            return (null, "AXT0124", $"url(\"{shown}\") could not be read: {ioError}");
        // A missing key and a key whose data is null both report the resource as absent.
        if (!_data.TryGetValue(href, out var data) || data is null)
            return (null, "AXT0122", $"{char.ToUpperInvariant(_source[0]) + _source[1..]} has no resource '{shown}'.");

        _mediaTypes.TryGetValue(href, out var mediaType);
        var decoded = Compiler.DecodePicture(data.Value, mediaType, svgElement: false, href);
        if (decoded.Error is not null)
            return (null, "AXT0121", decoded.Error);
        // A picture that decodes as SVG wins over any raster in the same result. It carries no
        // image, and its orientation is always Normal.
        if (decoded.Svg is { } svg)
        {
            return (new CssPicture(null, ImageOrientation.Normal)
            {
                Drawing = new BoxDrawing(svg.Width, svg.Height, svg.Draw),
            }, null, null);
        }
        // A result with no error, no SVG and no image still counts as a decode failure. It uses
        // the same code as a decode error.
        if (decoded.Image is not { } frame)
            return (null, "AXT0121", $"url(\"{shown}\") holds no picture.");
        return (new CssPicture(PdfImages.ToXObject(frame), frame.Orientation), null, null);
    }
}

/// <summary>
/// A property a style sheet can name: its name and group, whether it is applied, a description and an example
/// declaration.
/// </summary>
internal sealed record CssPropertyInfo(string Name, CssPropertyGroup Group, bool Applied, string Description, string Example);

/// <summary>
/// One declaration of a rule after mapping from the style sheet to the templates model:
/// the <see cref="IStyle"/> key, the action to apply, and the parsed value to merge
/// (or <see langword="null"/> when unknown or unsupported).
/// </summary>
internal sealed record CssCompiledDeclaration(string Key, Action<IStyle> Apply, object? Value, bool Important, SourcePos Pos);

/// <summary>An inset relative to a named anchor.
/// <see cref="Fraction"/> is a fraction of the positioning box's width or height,
/// and <see cref="Offset"/> is an absolute length in points.</summary>
internal sealed record CssAnchorInset(string Name, double Fraction, double Offset);

/// <summary>Where an anchored element is placed for position-area: a pair of values on each axis, or
/// <see langword="null"/> where that axis is not given.</summary>
internal sealed record CssPositionArea(
    (double, double)? X, (double, double)? Y);

/// <summary>
/// The per-call context of one mapping: the lengths, the diagnostics and whether the declaration is important, and the
/// list the compiled declarations are produced into.
/// </summary>
/// <param name="lengths">The unit lengths and their base.</param>
/// <param name="diagnostics">Its warnings are added as they are found.</param>
/// <param name="pos">It stamps the declarations that it produces.</param>
/// <param name="important">Whether the declaration is important.</param>
/// <param name="hasFonts">Whether font names can be resolved for the declaration.</param>
internal sealed class CssMapContext(CssLengthBase lengths, List<TemplateDiagnostic> diagnostics, SourcePos pos, bool important, bool hasFonts = false)
{
    public bool HasFonts { get; } = hasFonts;
    public CssLengthBase Lengths { get; } = lengths;
    public SourcePos Pos { get; } = pos;
    public bool Important { get; } = important;
    public List<CssCompiledDeclaration> Output { get; } = [];

    /// <summary>
    /// Every declaration a mapping produces carries the context's importance and source position. A
    /// single context therefore serves exactly one source declaration.
    /// </summary>
    public void Add(string key, Action<IStyle> apply, object? value = null)
        => Output.Add(new CssCompiledDeclaration(key, apply, value, Important, Pos));

    public void Warn(string code, string message)
        => diagnostics.Add(new TemplateDiagnostic(TemplateSeverity.Warning, code, message, Pos.Line, Pos.Column, Pos.Template));

    public void NotApplied(string property, string? why = null)
    {
        var code = "AXT0244";
        Warn(code, $"The property '{property}' is read but not applied yet{(why is null ? "" : ": " + why)}.");
    }

    /// <summary>The pictures a url() can resolve to, each decoded once however often the sheet names it;
    /// <see langword="null"/> where pictures are not fetched.</summary>
    public CssPictures? Pictures { get; init; }

    /// <summary>The name a relative url() is resolved against before <see cref="Pictures"/> looks it up.</summary>
    public string? BaseName { get; init; }

    /// <summary>
    /// Resolves a url() against <see cref="BaseName"/>, fetches the decoded picture and reports a failure in the
    /// diagnostics.
    /// </summary>
    /// <param name="property">The property it was read for, which the report is addressed to.</param>
    /// <param name="written">The path inside the url().</param>
    /// <returns>The picture to show, or <see langword="null"/> where there is no usable one.</returns>
    public CssPicture? Picture(string property, string written)
    {
        // Without a picture store, the url() is reported as not applied and nothing is fetched.
        if (Pictures is null)
        {
            NotApplied(property, "pictures (url()) are applied in templates, which fetch them; in a style sheet of your own, use IStyle.BackgroundImage");
            return null;
        }

        // The href is resolved before lookup, so relative paths that resolve to the same file
        // share one cached result.
        var href = PdfFileReference.Resolve(written, BaseName);
        var (picture, errorCode, error) = Pictures.Get(href);
        // Decode returns a null picture only together with an error code, which makes the non-null
        // assertion below hold.
        if (picture is null)
        {
            var severity = errorCode == "AXT0244" ? TemplateSeverity.Info : TemplateSeverity.Warning;
            diagnostics.Add(new TemplateDiagnostic(severity, errorCode!, $"{property}: {error}", Pos.Line, Pos.Column, Pos.Template));
        }
        return picture;
    }
}
