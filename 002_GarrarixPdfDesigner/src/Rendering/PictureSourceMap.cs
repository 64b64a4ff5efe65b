using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Avalonia;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// A preview map completed for picture and scalable-graphic elements, whose boxes come from
/// the painted page scenes.
/// </summary>
public sealed class PictureSourceMap : IPreviewSourceMap
{
    /// <summary>
    /// The slack, in points, when one box lies within another's.
    /// </summary>
    private const double Tolerance = 1;

    private readonly IPreviewSourceMap inner;
    private readonly string source;
    private readonly IReadOnlyList<PageScene> pages;
    /// <summary>
    /// Built on the first Locate, so the template is parsed only when a box is actually asked for.
    /// </summary>
    private readonly Lazy<Dictionary<SourcePosition, IReadOnlyList<Garrarix.Pdf.Designer.Services.PageBox>>> index;

    /// <summary>Completes <paramref name="inner"/> — the preview map of <paramref name="source"/> — for its pictures, whose boxes the painter measured.</summary>
    public PictureSourceMap(IPreviewSourceMap inner, string source, IReadOnlyList<PageScene> pages)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(pages);
        this.inner = inner;
        this.source = source;
        this.pages = pages;
        index = new Lazy<Dictionary<SourcePosition, IReadOnlyList<Garrarix.Pdf.Designer.Services.PageBox>>>(Build);
    }

    /// <summary>
    /// Whether a source may contain a picture or scalable graphic element, by a quick ordinal
    /// scan for '&lt;image' or '&lt;svg'.
    /// </summary>
    public static bool MayHavePictures(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A prefilter only: it also matches longer names that begin the same way, and text inside
        // comments.
        return source.Contains("<image", StringComparison.Ordinal)
            || source.Contains("<svg", StringComparison.Ordinal);
    }

    /// <summary>
    /// Narrows a picture element's box to the largest picture painted inside it; without one,
    /// to the element's declared width, placed by its alignment.
    /// </summary>
    public static Garrarix.Pdf.Designer.Services.PageBox Narrow(
        Garrarix.Pdf.Designer.Services.PageBox box, PageScene? scene, string? width, string? align)
    {
        // Widened by the tolerance on every side, so a picture lying exactly on the box edge still
        // counts as inside.
        var area = new Rect(box.X - Tolerance, box.Y - Tolerance, box.Width + 2 * Tolerance, box.Height + 2 * Tolerance);
        Rect? picture = null;
        foreach (var item in scene?.Items ?? Array.Empty<SceneItem>())
        {
            if (item is not ImageItem image)
            {
                continue;
            }
            // An image paints the unit square through its transform, so the transformed square's
            // bounds are the painted area.
            var painted = new Rect(0, 0, 1, 1).TransformToAABB(image.Transform);
            // A picture that spans the whole box gives nothing to narrow. Among the narrower ones,
            // the largest by area wins.
            if (area.Contains(painted) && painted.Width < box.Width - Tolerance
                && (picture is not { } found || painted.Width * painted.Height > found.Width * found.Height))
            {
                picture = painted;
            }
        }
        if (picture is { } drawn)
        {
            return new Garrarix.Pdf.Designer.Services.PageBox(box.PageNumber, drawn.X, drawn.Y, drawn.Width, drawn.Height);
        }
        // A width that fails to parse, is not positive, or is not narrower than the box leaves the
        // box unchanged.
        if (!Lengths.TryParse(width, out var declared) || declared <= 0 || declared >= box.Width - Tolerance)
        {
            return box;
        }
        // Unknown or missing alignment places it at the left. In a box at X 50, 100 wide with
        // width 40: center gives 80, right gives 110.
        var placed = align?.Trim() switch
        {
            "center" or "centre" => box.X + (box.Width - declared) / 2,
            "right" or "end" => box.X + box.Width - declared,
            _ => box.X,
        };
        return new Garrarix.Pdf.Designer.Services.PageBox(box.PageNumber, placed, box.Y, declared, box.Height);
    }

    public IReadOnlyList<Garrarix.Pdf.Designer.Services.PageBox> Locate(SourcePosition position)
    {
        // Positions that are not picture elements fall through to the inner map.
        return index.Value.TryGetValue(position, out var boxes) ? boxes : inner.Locate(position);
    }

    public SourcePosition? HitTest(int pageNumber, double x, double y) => inner.HitTest(pageNumber, x, y);

    private Dictionary<SourcePosition, IReadOnlyList<Garrarix.Pdf.Designer.Services.PageBox>> Build()
    {
        var result = new Dictionary<SourcePosition, IReadOnlyList<Garrarix.Pdf.Designer.Services.PageBox>>();
        Garrarix.Pdf.Templates.Syntax.AxtElement? root;
        try
        {
            // A leading byte order mark is trimmed before parsing.
            root = Garrarix.Pdf.Templates.Syntax.AxtDocument.Parse(source.TrimStart('\uFEFF')).Root;
        }
        catch (FormatException)
        {
            // A template that fails to parse yields an empty index, so every lookup goes to the
            // inner map.
            return result;
        }
        foreach (var element in root?.Descendants()
                     .Where(e => string.IsNullOrEmpty(e.Prefix) && e.LocalName is "image" or "svg")
                 ?? Array.Empty<Garrarix.Pdf.Templates.Syntax.AxtElement>())
        {
            var position = TemplateEditor.PositionOf(element);
            var boxes = inner.Locate(position);
            if (boxes.Count == 0)
            {
                continue;
            }
            var width = element.GetAttribute("width");
            var align = element.GetAttribute("align");
            result[position] = new List<Garrarix.Pdf.Designer.Services.PageBox>(boxes.Select(b =>
                Narrow(b, pages.FirstOrDefault(p => p.Number == b.PageNumber), width, align)));
        }
        return result;
    }
}
