/*
 * Turns template elements into calls on master-page and page builders. Master reads attributes
 * through the Str, Value, Length, Bool and Color lookups resolved in a Scope and forwards them to
 * an IMasterBuilder in a fixed order: CSS page rules, an optional letter layout, size and margins,
 * first-page overrides, folding, crop boxes, header and footer regions, then background,
 * foreground and region layers. Page does the same for one IPageBuilder, then renders its
 * non-background children as blocks while _fixedPage points at that builder, restoring the earlier
 * value afterwards.
 */
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Letters;

namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer
{
    void Master(CElement element, IMasterBuilder m, Scope scope)
    {
        // CSS page rules are applied first, before any of the explicit attributes below are
        // forwarded to the builder.
        ApplyCssPage(m, Str(element, "name", scope) ?? string.Empty);
        if (Value(element, "letter", scope) is ILetterStandard sheet)
        {
            // Each option falls back when its attribute is missing or of another type: marks
            // default to Standard, page numbers stay on unless explicitly false, and guides only
            // turn on for true. OMR and inserter-code settings exist only when their base
            // attribute yields an OmrMarks or InserterSymbol, which is then copied with `with`;
            // for example, a missing omr-parity gives Even and a missing omr-sequence gives 0.
            LetterLayout.Letter(m, sheet, null, new LetterMasterOptions
            {
                Marks = Value(element, "marks", scope) is LetterMarks mk ? mk : LetterMarks.Standard,
                MarksOnEveryPage = Str(element, "marks-on", scope) == "every",
                Guides = Bool(element, "guides", scope) == true,
                PageNumbers = Bool(element, "page-numbers", scope) ?? true,
                Omr = Value(element, "omr", scope) is OmrMarks o ? o with
                {
                    SequenceBits = Value(element, "omr-sequence", scope) is int q ? q : 0,
                    Parity = Value(element, "omr-parity", scope) is OmrParity pr ? pr : OmrParity.Even,
                    Edge = Value(element, "omr-edge", scope) is OmrEdge ed ? ed : OmrEdge.Leading,
                    ClosingMark = Bool(element, "omr-closing", scope) == true,
                    Duplex = Bool(element, "omr-duplex", scope) == true,
                    Visibility = Bool(element, "omr-print-only", scope) == true ? Visibility.PrintOnly : Visibility.Always,
                } : null,
                InserterCode = Value(element, "inserter-code", scope) is InserterSymbol tag ? tag with
                {
                    Edge = Value(element, "inserter-code-edge", scope) is OmrEdge ce ? ce : OmrEdge.Leading,
                    JobId = Value(element, "inserter-job", scope) as string,
                    Duplex = Bool(element, "inserter-code-duplex", scope) == true,
                    Visibility = Bool(element, "inserter-code-print-only", scope) == true ? Visibility.PrintOnly : Visibility.Always,
                    Source = (element["inserter-code"]?.Pos ?? element.Pos),
                } : null,
            });
            // The sheet is stored under the master's name, so a later master with the same name
            // replaces the earlier entry.
            _letters[Str(element, "name", scope) ?? string.Empty] = sheet;
        }
        if (Value(element, "size", scope) is PageSize sz) m.Size(sz);
        if (Value(element, "margin", scope) is ValueTuple<double, double, double, double> mg)
            m.Margin(mg.Item1, mg.Item2, mg.Item3, mg.Item4);
        var mt = Length(element, "margin-top", scope); var mr = Length(element, "margin-right", scope);
        var mb = Length(element, "margin-bottom", scope); var ml = Length(element, "margin-left", scope);
        // Side margins are forwarded only when at least one is given, with absent sides passed as
        // null. They are sent after the four-value margin, so both calls reach the builder in that
        // order.
        if (mt != null || mr != null || mb != null || ml != null) m.Margin(mt, mr, mb, ml);
        // First-page settings use the same pattern as the main size and margins, but go through
        // FirstPage with named arguments.
        if (Value(element, "first-size", scope) is PageSize fs) m.FirstPage(size: fs);
        if (Value(element, "first-margin", scope) is ValueTuple<double, double, double, double> fm)
            m.FirstPage(marginTop: fm.Item1, marginRight: fm.Item2, marginBottom: fm.Item3, marginLeft: fm.Item4);
        var ftt = Length(element, "first-margin-top", scope); var ftr = Length(element, "first-margin-right", scope);
        var ftb = Length(element, "first-margin-bottom", scope); var ftl = Length(element, "first-margin-left", scope);
        if (ftt != null || ftr != null || ftb != null || ftl != null)
            m.FirstPage(marginTop: ftt, marginRight: ftr, marginBottom: ftb, marginLeft: ftl);
        if (Bool(element, "facing", scope) == true) m.Facing(true);
        // The grid is drawn visibly only when show-grid is explicitly true.
        if (Length(element, "baseline-grid", scope) is { } base0) m.BaselineGrid(base0, Bool(element, "show-grid", scope) == true);
        if (Value(element, "fold", scope) is FoldKind fk)
            m.Fold(fk, Length(element, "fold-margin", scope), Bool(element, "fold-guides", scope) ?? true);

        // Only the first Boxes child is used; any further ones are ignored.
        if (element.Children.OfType<CElement>().FirstOrDefault(c => c.Kind == ElementKind.Boxes) is { } crops)
            Boxes(crops, scope, (b, k, rg, br, sl) => m.Boxes(b, k, rg, br, sl));

        // HasLastRegions selects the per-region path. Otherwise a non-null "all" region takes
        // precedence, and the first, odd and even variants are used only without it.
        if (HasLastRegions(element))
        {
            PageRegions(element, scope, ElementKind.Header, m.Header);
            PageRegions(element, scope, ElementKind.Footer, m.Footer);
        }
        else
        {
            Regions(element, scope, ElementKind.Header, (first, odd, even, all) =>
            { if (all != null) m.Header(all); else m.Header(first, odd, even); });
            Regions(element, scope, ElementKind.Footer, (first, odd, even, all) =>
            { if (all != null) m.Footer(all); else m.Footer(first, odd, even); });
        }
        // The plain background colour is registered before any background layer children below.
        if (Color(element, "background", scope) is { } bg) m.Background(l => l.Fill(bg));
        var layers = element.Children.OfType<CElement>().ToList();
        for (int i = 0; i < layers.Count; i++)
        {
            // Copying i into index gives each lambda its own value, because a C# for loop shares
            // one variable across iterations.
            var layer = layers[i]; int index = i;
            if (layer.Kind == ElementKind.Background)
                m.Background(l => OnMapLayer(MapDepth.Behind, () => InCss(layer, scope, index, layers.Count, () => BackgroundLayer(l, layer, scope))));
            else if (layer.Kind == ElementKind.Foreground)
                m.Foreground(l => OnMapLayer(MapDepth.InFront, () => InCss(layer, scope, index, layers.Count, () => Layer(l, layer.Children, scope))));
            else if (layer.Kind == ElementKind.Region)
                m.Region(Str(layer, "name", scope), Length(layer, "x", scope) ?? 0, Length(layer, "y", scope) ?? 0,
                         Length(layer, "width", scope) ?? 0, Length(layer, "height", scope) ?? 0, Value(layer, "page", scope) as Func<PageInfo, bool>);
        }
    }

    void Page(CElement element, IPageBuilder p, Scope scope)
    {
        // Size is applied only when the page names a master or is a spread.
        if (Value(element, "size", scope) is PageSize sz && (element["master"] != null || element.Kind == ElementKind.Spread)) p.Size(sz);
        if (Value(element, "fold", scope) is FoldKind fk) p.Fold(fk, Length(element, "fold-margin", scope), Bool(element, "fold-guides", scope) ?? true);
        if (Value(element, "margin", scope) is ValueTuple<double, double, double, double> mg)
            p.Margin(mg.Item1, mg.Item2, mg.Item3, mg.Item4);
        var mt = Length(element, "margin-top", scope); var mr = Length(element, "margin-right", scope);
        var mb = Length(element, "margin-bottom", scope); var ml = Length(element, "margin-left", scope);
        if (mt != null || mr != null || mb != null || ml != null) p.Margin(mt, mr, mb, ml);
        if (Color(element, "background", scope) is { } bg2) p.Background(bg2);
        // Background children are wrapped in Guard rather than InCss, as on masters.
        foreach (var layer in element.Children.OfType<CElement>().Where(c => c.Kind == ElementKind.Background))
            p.Background(l => OnMapLayer(MapDepth.Behind, () => Guard(layer, () => BackgroundLayer(l, layer, scope))));
        if (Value(element, "overflow", scope) is Overflow ov) p.Overflow(ov);
        // The previous builder is saved so a Page nested in these blocks restores the outer one,
        // and the finally block restores it even if Blocks throws.
        var previous = _fixedPage;
        _fixedPage = p;
        // Background children are excluded because they were already drawn above, while
        // non-element nodes pass through.
        try { Blocks(p, element.Children.Where(n => n is not CElement c || c.Kind != ElementKind.Background), scope,
                     Length(element, "spacing", scope));
        } finally { _fixedPage = previous; }
    }
}
