using Avalonia;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// Form-value hit-testing for the preview: locating an input, a check-box or a
/// radio button yields the rectangles of its rendered widgets — the union of
/// the group for radios — by narrowing its ordinary source map with the
/// widget rectangles the scene carries per page.
/// </summary>
public sealed class FormFieldSourceMap : IPreviewSourceMap
{
    private readonly IPreviewSourceMap inner;
    private readonly string source;
    private readonly IReadOnlyList<PageScene> pages;
    private readonly Lazy<Dictionary<SourcePosition, IReadOnlyList<PageBox>>> index;

    public FormFieldSourceMap(
        IPreviewSourceMap inner, string source, IReadOnlyList<PageScene> pages)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(pages);
        this.inner = inner;
        this.source = source;
        this.pages = pages;
        // Parsing waits until the first Locate, and HitTest never triggers it.
        index = new(Build);
    }

    /// <summary>
    /// Whether any page of the scene produced fillable widgets.
    /// </summary>
    public static bool HasWidgets(IReadOnlyList<PageScene> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        return pages.Any(p => p.Widgets.Count > 0);
    }

    /// <summary>
    /// Narrows one box to the fields it renders — the union for
    /// a radio group, the nearest field to the box's centre for an
    /// element.
    /// </summary>
    public static PageBox Narrow(PageBox box, PageScene? scene, string name, bool group)
    {
        ArgumentNullException.ThrowIfNull(name);
        var boxes = scene?.Widgets.Where(w => w.Name == name)
            .Select(w => w.Box).ToList() ?? [];
        // With no widget of that name, or no scene for the page, the box stays unchanged.
        if (boxes.Count is 0) return box;
        Rect chosen;
        if (group)
        {
            chosen = boxes.Aggregate((a, b) => a.Union(b));
        }
        else
        {
            var centre = new Point(
                box.X + box.Width / 2d, box.Y + box.Height / 2d);
            chosen = boxes.MinBy(r => Distance(r, centre));   // first of ties
        }
        return new PageBox(
            box.PageNumber, chosen.X, chosen.Y, chosen.Width, chosen.Height);
    }

    public IReadOnlyList<PageBox> Locate(SourcePosition position) =>
        index.Value.TryGetValue(position, out var widened) ? widened : inner.Locate(position);

    public SourcePosition? HitTest(int pageNumber, double x, double y) =>
        inner.HitTest(pageNumber, x, y);

    private static double Distance(Rect box, Point point)
    {
        // Distance from the point to the nearest edge, zero when the point lies inside; for a rect
        // spanning X 0 to 10 and a point at X 15, dx is 5.
        var dx = Math.Max(Math.Max(box.X - point.X, 0d), point.X - box.Right);
        var dy = Math.Max(Math.Max(box.Y - point.Y, 0d), point.Y - box.Bottom);
        // Squared distance, which is enough for ranking candidates in MinBy.
        return dx * dx + dy * dy;
    }

    private Dictionary<SourcePosition, IReadOnlyList<PageBox>> Build()
    {
        var widened = new Dictionary<SourcePosition, IReadOnlyList<PageBox>>();
        AxtElement? root;
        try
        {
            // A leading U+FEFF is stripped before parsing.
            root = AxtDocument.Parse(source.TrimStart('\uFEFF')).Root;
        }
        catch (FormatException)
        {
            // Malformed source leaves the index empty, so every Locate falls back to the inner
            // map.
            return widened;
        }
        foreach (var element in root?.Descendants() ?? [])
        {
            if (!string.IsNullOrEmpty(element.Prefix)
                || !FormFields.IsFormField(element.LocalName))
            {
                continue;
            }
            // A radio without its own name takes the name of its enclosing radio-buttons group.
            var name = element.GetAttribute("name")
                ?? (element.Parent is AxtElement { LocalName: "radio-buttons" } parent
                    ? parent.GetAttribute("name")
                    : null);
            if (string.IsNullOrWhiteSpace(name)) continue;
            var position = TemplateEditor.PositionOf(element);
            var boxes = inner.Locate(position);
            if (boxes.Count is 0) continue;       // no geometry to correct
            // Only the group element itself gets the union; a single radio picks its nearest
            // widget.
            var group = element.LocalName == "radio-buttons";
            // One narrowed box per inner box, keeping their order and page numbers.
            widened[position] = [..boxes.Select(
                b => Narrow(
                    b,
                    pages.FirstOrDefault(p => p.Number == b.PageNumber),
                    name,
                    group))];
        }
        return widened;
    }
}
