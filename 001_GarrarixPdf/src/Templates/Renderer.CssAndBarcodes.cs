using System.Text;
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Charts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Templates.Css;

namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer
{
    /// <summary>The <c>::before</c> or <c>::after</c> content of an element: text, counters, attribute values,
    /// and, when fields are allowed, cross-references and strings from the page margin.</summary>
    private void Generated(List<Piece> pieces, CssFrame? frame, CssContent? content, string classes, SpanStyle? style, bool fields = true)
    {
        if (content == null || content.None || content.Mapped || _css == null) return;
        var (transform, spacing) = TextCss();
        foreach (var item in content.Items)
        {
            string? text = null;
            TextSpan? field = null;
            switch (item)
            {
                case CssContentText t:
                    text = t.Text;
                    break;
                case CssContentCounter c:
                    if (!c.Hidden) text = CssGeneratedContent.Format(_css.Counter(c.Name), c.Style);
                    break;
                case CssContentAttribute a:
                    // A missing attribute gives empty text, which the check below skips, so it
                    // adds no piece.
                    text = frame?.Attribute(a.Name) ?? string.Empty;
                    break;
                // Target and string items match only when fields is true; otherwise no case
                // applies and they add nothing.
                case CssContentTarget t when fields:
                    // Whitespace and every leading '#' are removed, so "#intro", " intro" and
                    // "##intro" all name "intro".
                    var id = frame?.Attribute(t.Attribute)?.Trim().TrimStart('#');
                    if (!string.IsNullOrEmpty(id))
                    {
                        var element = ElementRef.Named(id!);
                        // A "page" counter gives the page number, no counter gives the title, and
                        // any other counter gives a reference.
                        field = t.Counter switch
                        {
                            "page" => Field.PageOf(element),
                            null => Field.TitleOf(element),
                            _ => Field.Reference(element),
                        };
                    }
                    break;
                case CssContentString s when fields:
                    field = s.Last ? Field.LastMark(s.Name) : Field.FirstMark(s.Name);
                    break;
            }
            // Text case and spacing apply only to literal pieces; field pieces carry none.
            if (field != null) pieces.Add(new Piece(string.Empty, classes, SegmentKind.Field, false, style) { Span = field });
            else if (!string.IsNullOrEmpty(text)) pieces.Add(new Piece(text!, classes, SegmentKind.Literal, false, style) { Case = transform, Space = spacing });
        }
    }

    /// <summary>The <c>string-set</c> rules of the element become hidden marks at the start of its pieces, which a
    /// running head of that name prints.</summary>
    private void StringSets(List<Piece> pieces, CssFrame? frame, string text)
    {
        if (frame?.StringSet == null || frame.StringSet.Count == 0 || _css == null) return;
        var marks = new List<Piece>();
        foreach (var set in frame.StringSet)
        {
            var value = new StringBuilder();
            // Parts that give null, such as hidden counters, missing attributes or other item
            // kinds, append nothing.
            foreach (var part in set.Value)
                value.Append(part switch
                {
                    CssContentText t => t.Text,
                    CssContentCounter c when !c.Hidden => CssGeneratedContent.Format(_css.Counter(c.Name), c.Style),
                    CssContentAttribute a => frame.Attribute(a.Name),
                    CssContentElementText => text,
                    _ => null,
                });
            marks.Add(new Piece(string.Empty, null, SegmentKind.Field)
            {
                Span = Field.Mark(set.Name, value.ToString()), Hidden = true,
            });
        }
        // Marks go before the element's own pieces, in the order of its rules, so the running head
        // sees them before the content.
        pieces.InsertRange(0, marks);
    }

    /// <summary>Leaves the CSS element that <see cref="EnterCss"/> entered, when its rule listed one.</summary>
    private static void LeaveCss(CssFrame? frame, CssRenderState? css)
    {
        // A null frame means nothing was entered, so Top is left as it is.
        if (frame != null && css != null) css.Top = frame.ParentFrame;
    }

    private void LeaveCss(CssFrame? frame) => LeaveCss(frame, _css);

    /// <summary>Counts the element on the CSS element tree around an action that renders it, so counters and
    /// generated content are up to date while it renders.</summary>
    private void InCss(CElement element, Scope scope, int index, int count, Action action)
    {
        var frame = EnterCss(element, scope, index, count);
        // The finally restores Top even when rendering throws, so later elements are not counted
        // under the wrong parent.
        try
        {
            action();
        }
        finally
        {
            LeaveCss(frame);
        }
    }

    /// <summary>The CSS element an element rendered as, or null when the innermost CSS element belongs to
    /// another element.</summary>
    private CssFrame? FrameOf(CElement element)
    {
        var top = _css?.Top;
        // Identity, not equality: the frame counts only when the innermost frame was entered for
        // this very element.
        return top != null && ReferenceEquals(top.Element, element) ? top : null;
    }

    /// <summary>The chart theme the stylesheet gives a chart element, or null when it gives none.</summary>
    private ChartTheme? CssChartTheme(CElement element, ChartTheme start, IReadOnlyList<ChartSeries> series)
    {
        var css = _css;
        var frame = css == null ? null : FrameOf(element);
        return frame == null ? null : css.ChartTheme(frame, start, series);
    }

    /// <summary>The alignment class of a grid item, due to its own alignment or the grid's default for its items.</summary>
    private string? JustifyClass(CssFrame? cell, CssFrame? grid)
    {
        var css = _css;
        var align = cell?.JustifySelf ?? grid?.JustifyItems;
        return css == null || align == null ? null : css.AlignClass(align.Value);
    }

    private string WithGenerated(CElement element, string? classes)
    {
        var top = _css?.Top;
        if (top == null || !ReferenceEquals(top.Element, element) || top.Generated == null) return classes;
        return Join(classes, top.Generated);
    }

    /// <summary>The index of each node among the element nodes, -1 for a node that is no element, and the number
    /// of element nodes.</summary>
    private static (int[] Siblings, int Total) Siblings(List<(CNode Node, Scope Scope)> items)
    {
        var siblings = new int[items.Count];
        int index = 0;
        for (int i = 0; i < items.Count; i++)
            siblings[i] = items[i].Node is CElement ? index++ : -1;
        return (siblings, index);
    }

    /// <summary>The text of an attribute: its raw text, the value it is bound to, or null when the element does
    /// not have it.</summary>
    private static string AttributeText(CElement element, string name, Scope scope)
    {
        var attr = element[name];
        if (attr == null) return null!;
        if (attr.Bound == null && attr.Expr == null) return attr.Raw.Trim();
        // Invariant culture keeps bound numbers the same on every machine, e.g. 1.5 rather than
        // "1,5".
        if (attr.Bound != null) return TemplateValues.Text(attr.Bound.Value(scope, attr.Pos, true), System.Globalization.CultureInfo.InvariantCulture);
        return attr.Raw;
    }

    /// <summary>Opens a CSS container around the content that renders into it: a grid of columns, multicolumn
    /// text, or a floated figure with the text wrapped around it. Without one, the content renders into the
    /// target directly.</summary>
    private static void InCssContainers(IContent target, CssFrame? frame, Action<IContent> render)
    {
        // A column count alone still renders directly here; the columns themselves are set by
        // InCssColumns.
        if (frame == null || (frame.Float == null && !frame.SpanAll))
        {
            render(target);
            return;
        }
        // Each step wraps the action built so far, so the box is innermost, the float wraps the
        // box, and span-all wraps the float.
        var columns = render;
        // An element that is not a box is put into one so the float or span acts on a single
        // block.
        if (frame.Element.Kind != ElementKind.Box)
        {
            // The local copy is needed because a lambda captures the variable, not its value;
            // capturing columns itself would make the reassigned delegate call itself without end.
            // The same holds for floated and spanned below.
            var fill = columns;
            columns = content => content.Box(fill);
        }
        if (frame.Float is Side side)
        {
            var floated = columns;
            // A float cannot be laid out without a width, so a missing width fails the render.
            var width = frame.Width ?? throw new InvalidOperationException($"<{frame.Name}> has float: {side.ToString().ToLowerInvariant()} but no width; give it a CSS width, such as width: 60mm.");
            var gap = frame.ShapeMargin ?? 8d;
            // Explicit offsets are used as given; a FloatShape computes its offsets from the width
            // and gap; otherwise the text wraps a plain rectangle.
            Action<IContent> draw = frame.ShapeOutside switch
            {
                IReadOnlyList<(double X, double Y)> offsets => content
                    => content.FloatBefore(side, width, gap, offsets, floated),
                FloatShape shape => content => content.FloatBefore(side, width, gap, shape.Offsets(width, gap), floated),
                _ => content => content.FloatBefore(side, width, gap, floated),
            };
            columns = draw;
        }
        if (frame.SpanAll)
        {
            var spanned = columns;
            columns = content => content.SpanColumns(spanned);
        }
        columns(target);
    }

    /// <summary>Sets the columned area of the content it renders into, so that blocks between the items of a
    /// container can break across columns and pages.</summary>
    private static void InCssColumns(IContent target, CssFrame? frame, Action<IContent> render)
    {
        if (frame?.ColumnCount is int count)
        {
            // Defaults: a gap of 12, balanced columns and a rule width of 0.5; a hidden rule
            // passes no colour.
            target.Columns(count, frame.ColumnGap ?? 12, render,
                balance: frame.ColumnBalance ?? true,
                frame.ColumnRuleHidden ? null : frame.ColumnRule, frame.ColumnRuleWidth ?? 0.5);
            // Solid is left out here; only other rule styles are set, after the columns exist.
            if (frame.ColumnRuleStyle is { } style && style != BorderStyle.Solid)
                target.ColumnRuleStyle(style);
        }
        else render(target);
    }

    private void CssMasters(IDocumentBuilder d, CElement root)
    {
        var css = _template.Css;
        if (css?.Pages is not { Count: > 0 }) return;
        // A master declared in the template takes the page rule's name, so that rule is skipped
        // here; a master without a name matches the unnamed rule.
        var declared = root.Children.OfType<CElement>().Where(e => e.Kind == ElementKind.Master)
            .Select(e => e["name"]?.Parsed as string ?? string.Empty).ToHashSet(StringComparer.Ordinal);
        foreach (var (name, page) in css.Pages)
        {
            if (declared.Contains(name)) continue;
            // The empty name is the unnamed page rule, which becomes the default master.
            if (name.Length == 0) d.Master(m => ApplyPage(m, page));
            else d.Master(name, m => ApplyPage(m, page));
        }
    }

    /// <summary>Applies the stylesheet's page rule of that name to a master, when there is one.</summary>
    private void ApplyCssPage(IMasterBuilder m, string name)
    {
        if (_template.Css?.Pages.GetValueOrDefault(name) is { } page) ApplyPage(m, page);
    }

    private static void ApplyPage(IMasterBuilder m, CssPageRule page)
    {
        if (page.Size is { } size) m.Size(size);
        if (page.HasMargins) m.Margin(page.Top, page.Right, page.Bottom, page.Left);
        // Facing margins are set after the plain margins and so override them.
        if (page.Facing is { } facing)
        {
            m.Margin(facing.Item1, facing.Item2, facing.Item3, facing.Item4).Facing(true);
        }
        if (page.First is { } first)
            m.FirstPage(first.Size, first.Top, first.Right, first.Bottom, first.Left);
    }

    private (bool Screen, bool Print) LayerMedia(CElement element, Visibility visibility)
    {
        bool screen = visibility != Visibility.ScreenOnly;
        bool print = visibility != Visibility.PrintOnly;
        var frame = FrameOf(element);
        if (frame != null && _css is { } css)
        {
            screen &= !frame.Hidden;
            print &= css.ScreenDisplay(frame) != "none";
        }
        return (screen, print);
    }

    private void QrCode(IContent c, CElement e, Scope s)
    {
        var size = Length(e, "size", s);
        var caption = Str(e, "caption", s);
        var align = Value(e, "align", s) as Align?;
        var color = Color(e, "color", s);
        // Any kind other than epc or swiss, unknown ones included, is encoded as text.
        switch (Value(e, "kind", s) as string ?? "text")
        {
            case "epc":
                var payload = EpcQr.Create(
                    name: Required(e, "name", s, "an EPC code needs the name of the beneficiary"),
                    iban: Required(e, "iban", s, "an EPC code needs the IBAN of the beneficiary"),
                    amount: Amount(e, s),
                    remittance: Str(e, "remittance", s),
                    bic: Str(e, "bic", s), reference: Str(e, "reference", s));
                c.QrCode(payload, size, caption, align, color);
                return;
            case "swiss":
                c.QrCode(Bill(e, s), size, caption, align, color);
                return;
            default:
                var data = Required(e, "data", s, "a QR code of kind text needs data, the text it holds");
                // Error correction is Medium unless the element gives a valid level.
                var level = Value(e, "error-correction", s) is QrErrorCorrection l ? l : QrErrorCorrection.Medium;
                c.QrCode(data, size, level, caption, align, color);
                return;
        }
    }

    private void QrBillPart(IContent c, CElement e, Scope s)
    {
        var bill = Bill(e, s);
        c.Add(new SwissQrBill(
            bill,
            Value(e, "language", s) is QrBillLanguage language ? language : QrBillLanguage.German,
            Bool(e, "separators", s) ?? true));
    }

    /// <summary>
    /// Without an account, the iban attribute is required instead.
    /// </summary>
    private QrBill Bill(CElement e, Scope s) => QrBill.Create(
        account: Str(e, "account", s) ?? Required(e, "iban", s, "a Swiss QR-bill needs the account of the creditor"),
        creditor: Address(Value(e, "creditor", s))
            ?? throw new FormatException("a Swiss QR-bill needs the creditor, an object with name, street, houseNumber, postcode, town and country."),
        amount: Amount(e, s),
        currency: Str(e, "currency", s) ?? "CHF",
        debtor: Address(Value(e, "debtor", s)),
        reference: Str(e, "reference", s),
        message: Str(e, "message", s));

    private void BarcodeElement(IContent c, CElement e, Scope s)
    {
        // Kinds no branch below claims are drawn as linear barcodes; check digits are off by
        // default.
        var kind = Value(e, "kind", s) as string ?? "code128";
        if (kind == "hibc") { HibcBarcode(c, e, s); return; }
        if (kind is "medicine-pack" or "udi") { ProfileBarcode(c, e, s, kind); return; }
        if (AxtValues.IsMatrixKind(kind)) { MatrixBarcode(c, e, s, kind); return; }
        if (kind == "gs1-128") { Gs1128Symbols(c, e, s); return; }
        if (AxtValues.IsPremiumKind(kind)) { PremiumBarcode(c, e, s, kind); return; }
        var linear = LinearSymbol(kind, BarcodeValue(e, s), e, s, Bool(e, "check", s) ?? false,
            Value(e, "bearers", s) as BearerBars?);
        LinearBarcode(c, e, s, linear);
    }

    /// <summary>GS1 DataBar, Pharmacode and postal barcodes, each at the natural height of its kind unless the
    /// element gives a height.</summary>
    private void PremiumBarcode(IContent c, CElement e, Scope s, string kind)
    {
        const double mm = 72d / 25.4d;
        var height = Length(e, "height", s);
        var module = Length(e, "module-width", s);
        // 72 / 25.4 ≈ 2.835 points per millimetre, so the default module of 0.264 mm is about
        // 0.748 pt and DataBar's natural height is 33 × 0.748 ≈ 24.7 pt.
        var m = module ?? 0.264d * mm;
        (Barcode Symbol, double? Natural, double? MinModule) spec = kind switch
        {
            "gs1-databar" => (Barcode.Gs1DataBar(BarcodeValue(e, s)), m * 33d, m),
            "gs1-databar-truncated" => (Barcode.Gs1DataBarTruncated(BarcodeValue(e, s)), m * 13d, m),
            "gs1-databar-stacked" => (Barcode.Gs1DataBarStacked(BarcodeValue(e, s)), (double?)null, m),
            "gs1-databar-stacked-omni" => (Barcode.Gs1DataBarStackedOmnidirectional(BarcodeValue(e, s)), (double?)null, m),
            "gs1-databar-limited" => (Barcode.Gs1DataBarLimited(BarcodeValue(e, s)), m * 10d, m),
            "gs1-databar-expanded" => (Barcode.Gs1DataBarExpanded(Gs1Data(e, s)), m * 34d, m),
            "gs1-databar-expanded-stacked" => (Barcode.Gs1DataBarExpandedStacked(Gs1Data(e, s), Int(e, "segments-per-row", s) ?? 4), (double?)null, m),
            "pharmacode" => (Barcode.Pharmacode(PharmacodeValue(e, s)), 8d * mm, module ?? 0.5d * mm),
            "pharmacode-two-track" => (Barcode.PharmacodeTwoTrack(PharmacodeValue(e, s)), 8d * mm, module ?? 1d * mm),
            "rm4scc" => (Barcode.RoyalMail(BarcodeValue(e, s)), null, module),
            _ => (Barcode.Kix(BarcodeValue(e, s)), null, module),
        };
        // A given height overrides the natural one; stacked kinds have no natural height.
        c.Barcode(spec.Symbol, height ?? spec.Natural, spec.MinModule,
            Bool(e, "show-text", s) ?? true,
            Value(e, "align", s) as Align?, Color(e, "color", s));
    }

    /// <summary>A Pharmacode number whole, never negative.</summary>
    private int PharmacodeValue(CElement e, Scope s)
        => int.TryParse(BarcodeValue(e, s).Trim(), System.Globalization.NumberStyles.None,
               System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? n : throw new FormatException("a Pharmacode encodes a whole number, such as 1234.");

    /// <summary>A GS1 element string as one GS1-128 symbol, or split into several when it is too long, a limit of
    /// data characters is given or the last symbol's identifiers are named.</summary>
    private void Gs1128Symbols(IContent c, CElement e, Scope s)
    {
        const double mm = 72d / 25.4d;
        var components = Gs1Data(e, s);
        var max = Int(e, "max-data-characters", s);
        var last = (Str(e, "last-symbol", s) ?? "")
            .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // One symbol is used only when no limit or last-symbol list is given and the encoded
        // string, GS separators included, has at most 48 characters.
        if (max == null && last.Length == 0 && components.ToEncoded('\u001D').Length <= 48)
        {
            LinearBarcode(c, e, s, Gs1128.Of(components));
            return;
        }
        // Without max-data-characters, the split uses the same limit of 48.
        var symbols = Gs1128.Split(components, last, max ?? 48).ToList();
        if (last.Length > 0) symbols.AddRange(Gs1128.Split(components,
            components.Select(d => d.Ai).Where(ai => !last.Contains(ai)).ToList(), max ?? 48));
        var gap = Length(e, "symbol-gap", s) ?? 3d * mm;
        for (int i = 0; i < symbols.Count; i++)
        {
            // The gap goes only between symbols, not before the first; it defaults to 3 mm, about
            // 8.5 pt.
            if (i > 0) c.Space(gap);
            LinearBarcode(c, e, s, symbols[i]);
        }
    }
}
