using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.Layout;

/// <summary>Page geometry, margins and the header/footer stack (background→header→content→footer→foreground).</summary>
public interface IMasterBuilder
{
    /// <summary>
    /// Sets the page size for every page of this master; FirstPage, where supported, can give the
    /// first page another size.
    /// </summary>
    IMasterBuilder Size(PageSize size);
    /// <summary>All four margins.</summary>
    IMasterBuilder Margin(double all);
    /// <param name="top">Top margin (distance from the page top edge to the content area).</param>
    /// <param name="right">Right margin (distance from the page right edge to the content area).</param>
    /// <param name="bottom">Bottom margin (distance from the page bottom edge to the content area).</param>
    /// <param name="left">Left margin (distance from the page left edge to the content area).</param>
    /// <param name="x">Horizontal (left + right) margin, if no explicit left/right given.</param>
    /// <param name="y">Vertical (top + bottom) margin, if no explicit top/bottom given.</param>
    IMasterBuilder Margin(double? top = null, double? right = null, double? bottom = null, double? left = null,
                          double? x = null, double? y = null);
    /// <summary>Header strip (from the top edge down to the content area). For the first page and differing
    /// sides, use <see cref="Header(Action{IContent},Action{IContent},Action{IContent})"/>.</summary>
    IMasterBuilder Header(Action<IContent> content);
    /// <param name="first">Content for the first page.</param>
    /// <param name="odd">Odd pages (right side), if different from even.</param>
    /// <param name="even">Even pages (left side), if different from odd.</param>
    IMasterBuilder Header(Action<IContent>? first = null, Action<IContent>? odd = null, Action<IContent>? even = null);
    /// <summary>Footer strip (from the content area down to the bottom edge). Same first/odd/even variants.</summary>
    IMasterBuilder Footer(Action<IContent> content);
    /// <param name="first">Content for the first page.</param>
    /// <param name="odd">Odd pages (right side), if different from even.</param>
    /// <param name="even">Even pages (left side), if different from odd.</param>
    IMasterBuilder Footer(Action<IContent>? first = null, Action<IContent>? odd = null, Action<IContent>? even = null);
    /// <summary>Artwork painted under the content.</summary>
    IMasterBuilder Background(Action<ILayer> layer);
    /// <summary>Artwork painted on top of content and headers/footers.</summary>
    IMasterBuilder Foreground(Action<ILayer> layer);
    /// <summary>
    /// Facing pages: margins mirror between left-hand and right-hand pages.</summary>
    IMasterBuilder Facing(bool facing = true);

    /// <summary>
    /// Print boxes and marks: <paramref name="bleed"/> in points, crop marks, registration marks, colour bars and
    /// an optional slug.</summary>
    IMasterBuilder Boxes(double bleed = 0, bool cropMarks = false, bool registrationMarks = false,
                         bool colorBars = false, string? slug = null);

    /// <summary>A baseline grid with the given line <paramref name="distance"/>; <paramref name="show"/> draws it.</summary>
    IMasterBuilder BaselineGrid(double distance, bool show = false);

    /// <summary>A fold of the given kind, with an optional margin and fold guides.</summary>
    IMasterBuilder Fold(FoldKind kind, double? margin = null, bool guides = true);

    /// <summary>A named region at (<paramref name="x"/>, <paramref name="y"/>) of the given size, on the
    /// <paramref name="pages"/> selected (all when null).</summary>
    IMasterBuilder Region(string name, double x, double y, double width, double height,
                          Func<PageInfo, bool>? pages = null);
    /// <summary>
    /// Size and margins of the first page.
    /// </summary>
    IMasterBuilder FirstPage(PageSize? size = null, double? marginTop = null, double? marginRight = null, double? marginBottom = null,
                             double? marginLeft = null, double? x = null, double? y = null) {
        // The default always throws. An override can use the same x/y shorthand as Margin, with
        // explicit sides taking precedence.
        throw new NotSupportedException($"{GetType().Name} does not support first-page settings.");
    }
    /// <summary>Header content for specific pages only.</summary>
    IMasterBuilder Header(HeaderPages pages, Action<IContent> content) {
        // The default always throws. Use the first/odd/even Header overload where this one is not
        // overridden.
        throw new NotSupportedException($"{GetType().Name} does not support headers for some pages.");
    }
    /// <summary>Footer content for specific pages only.</summary>
    IMasterBuilder Footer(HeaderPages pages, Action<IContent> content) {
        // The default always throws. Use the first/odd/even Footer overload where this one is not
        // overridden.
        throw new NotSupportedException($"{GetType().Name} does not support footers for some pages.");
    }
}
