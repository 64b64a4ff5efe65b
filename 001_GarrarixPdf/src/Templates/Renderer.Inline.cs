/*
 * Turns template nodes into the inline pieces and grid cells that rich text is built from. Inline
 * walks nodes recursively and emits literal, field, note, picture and hidden area-marker pieces,
 * carrying class names and span styles down from enclosing elements. Pieces, Paragraph and
 * PlainText wrap that walk with generated before and after content, translations and string-set
 * values. Columns places each child in its own grid cell. Every EnterCss is paired with a LeaveCss
 * in a finally block, and every area opened by InlineAreaStart or PlaceholderStart is closed by
 * InlineAreaEnd after the content it covers.
 */
using System.Globalization;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Templates.Css;

namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer
{
    /// <summary>Horizontal placement of each child cell, with flex justification.</summary>
    private void Columns(IGrid g, List<(CNode node, Scope s)> items, CssFrame? grid,
        string? rowClasses = null)
    {
        // o[i] is the column index of item i, and it is passed to EnterCss together with the
        // column count for each block child.
        var (o, columns) = Siblings(items);
        VerticalAlign? align = grid?.AlignItems;
        // This row class is computed once with no element CSS and serves text and inline cells,
        // while block children recompute it from their own frame.
        var rowClass = Join(JustifyClass(null, grid), rowClasses);
        for (int i = 0; i < items.Count; i++)
        {
            var (node, s) = items[i];
            int column = o[i];
            if (node is CText text)
            {
                // Whitespace-only text gets no cell at all, so it takes up no column.
                if (text.IsWhitespace)
                {
                    continue;
                }
                var pieces = new List<Piece>();
                Inline(pieces, [(text, s)], null, null);
                // A text cell is added only when Normalize reports true, whereas inline elements
                // below get a cell whatever Normalize returns.
                if (Normalize(pieces))
                {
                    var rich = Build(pieces);
                    g.Cell(c => c.Text(rich), 1, 1, align, null, rowClass);
                }
                continue;
            }
            if (node is not CElement item)
            {
                continue;
            }
            // Elements whose definition lacks the Blocks context are rendered as inline rich text
            // inside a single cell.
            if ((item.Definition.Contexts & Ctx.Blocks) == 0)
            {
                var pieces = new List<Piece>();
                Inline(pieces, [(item, s)], null, null);
                Normalize(pieces);
                var rich = Build(pieces);
                g.Cell(c => c.Text(rich), 1, 1, align, null, rowClass);
            }
            else
            {
                // The frame is entered before the Hidden check, and the finally block runs even on
                // the continue, so the CSS stack stays balanced.
                var css = EnterCss(item, s, column, columns);
                try
                {
                    if (css?.Hidden == true)
                    {
                        // A hidden block still emits an empty grid slot instead of being dropped.
                        g.Empty();
                        continue;
                    }
                    // The element's align-self overrides the grid's align-items, and the justify
                    // class is recomputed with the element's own CSS.
                    g.Cell(c => Block(c, item, s), 1, 1, css?.AlignSelf ?? align, null,
                        Join(JustifyClass(css, grid), rowClasses));
                }
                finally
                {
                    LeaveCss(css);
                }
            }
        }
    }

    /// <summary>
    /// The text transformation and whitespace handling of the element being rendered, as the CSS they
    /// resolve to; "none" and "normal" come back as null.
    /// </summary>
    private (string? transform, string? space) TextCss()
    {
        // Values inherited from the current frame win, and the template's base values are used
        // only when there is no frame or no inherited value.
        var template = _template.Css;
        string? transform = _css?.Top?.InheritedTextTransform ?? template?.BaseTextTransform;
        string? space = _css?.Top?.InheritedWhiteSpace ?? template?.BaseWhiteSpace;
        return (transform == "none" ? null : transform, space == "normal" ? null : space);
    }

    /// <summary>
    /// Collects, in order, the frame's before content, the element's own content, its after content
    /// and any string-set pieces, then normalizes the whole list.
    /// </summary>
    private List<Piece> Pieces(CElement e, Scope s, bool fields = true)
    {
        var pieces = new List<Piece>();
        var frame = FrameOf(e);
        if (frame != null)
        {
            Generated(pieces, frame, frame.Before, null, null, fields);
        }
        // ownStart and ownEnd bracket the element's own content, so string-set reads it without
        // the ::before and ::after pieces.
        int ownStart = pieces.Count;
        // A successful translation replaces all of the element's children with one literal piece
        // that carries the current text transform and white-space.
        if (e.I18nKey is string key && Translate(key, out string translated))
        {
            _state.NoteText(e.Pos, translated);
            var (transform, space) = TextCss();
            pieces.Add(new Piece(translated, null, SegmentKind.Literal) { Case = transform, Space = space });
        }
        else
        {
            Inline(pieces, e.Children.Select(n => (n, s)), null, null);
        }
        if (frame != null)
        {
            int ownEnd = pieces.Count;
            Generated(pieces, frame, frame.After, null, null, fields);
            // string-set with content() takes the element's own text, without the generated content.
            if (fields && frame.StringSet is { Count: > 0 })
            {
                // GetRange returns a shallow copy, so normalizing it changes which pieces the copy
                // holds but not the list that is returned.
                var own = pieces.GetRange(ownStart, ownEnd - ownStart);
                Normalize(own);
                // Only literal text is joined before trimming. For example, own pieces "  Part ",
                // a field and "One" give "Part One".
                string content = string.Concat(own.Where(p => p.Kind == SegmentKind.Literal).Select(p => p.Text)).Trim();
                StringSets(pieces, frame, content);
            }
        }
        Normalize(pieces);
        return pieces;
    }

    private RichText Paragraph(CElement e, Scope s) => Build(Pieces(e, s));

    /// <summary>
    /// The plain text of an element: the text of its literal pieces; layout fields are an error.
    /// </summary>
    private string PlainText(CElement e, Scope s)
    {
        // Fields are turned off here, so generated content and string-set add no layout fields,
        // and any field piece still found fails below.
        var text = new System.Text.StringBuilder();
        foreach (var piece in Pieces(e, s, fields: false))
        {
            // Area markers exist only for the source map and are skipped before the kind check, so
            // they never trigger the error.
            if (!piece.Area)
            {
                if (piece.Kind != SegmentKind.Literal)
                {
                    throw Fail(e.Pos, "AXT0313",
                        $"<{e.Definition.Name}> takes plain text and bindings; page numbers and other layout fields cannot go into it.");
                }
                text.Append(piece.Text);
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Appends to pieces the pieces of every node in order, recursing into inline elements with
    /// their classes joined and their styles combined through Then.
    /// </summary>
    private void Inline(List<Piece> pieces, IEnumerable<(CNode node, Scope s)> nodes, string? classes, SpanStyle? style)
    {
        // Consecutive nodes of one scope are expanded together before their pieces are built.
        var expanded = new List<(CNode, Scope)>();
        // Runs break wherever the Scope instance changes by reference. Nodes in scopes A, A, B, A
        // make three Expand calls: [A, A], [B], [A].
        var run = new List<CNode>();
        Scope? runScope = null;
        foreach (var (node, s) in nodes)
        {
            if (runScope != null && !ReferenceEquals(s, runScope))
            {
                expanded.AddRange(Expand(run.ToArray(), runScope));
                run.Clear();
            }
            runScope = s;
            run.Add(node);
        }
        if (runScope != null)
        {
            expanded.AddRange(Expand(run.ToArray(), runScope));
        }
        // Sibling positions are computed over the expanded list, so o[i] matches expanded[i] and
        // not the caller's nodes.
        var (o, columns) = Siblings(expanded);
        // Transform and white-space are read once for all text in this call, and they apply to
        // literals and binding values but not to bound field text.
        var (transform, space) = TextCss();
        for (int i = 0; i < expanded.Count; i++)
        {
            var (node, s) = expanded[i];
            switch (node)
            {
                case CText text:
                    for (int j = 0; j < text.Text.Segments.Count; j++)
                    {
                        var segment = text.Text.Segments[j];
                        switch (segment.Kind)
                        {
                            case SegmentKind.Literal:
                                _state.NoteText(text.Pos, segment.Text);
                                pieces.Add(new Piece(segment.Text, classes, SegmentKind.Literal, true, style) { Case = transform, Space = space });
                                break;
                            case SegmentKind.Binding:
                                // A value that is a placeholder gets an area around its text.
                                var inserted = segment.Expr.Eval(s);
                                string valueText = TemplateValues.Text(inserted, _state.Culture);
                                _state.NoteText(text.Pos, valueText);
                                // PlaceholderStart returns null unless there is a source map and
                                // the value is a TemplatePlaceholder, and InlineAreaEnd ignores
                                // null, so opening and closing always pair.
                                var slot = PlaceholderStart(pieces, inserted, segment, text.Pos);
                                pieces.Add(new Piece(valueText, classes, SegmentKind.Literal, Style: style) { Case = transform, Space = space });
                                InlineAreaEnd(pieces, slot);
                                break;
                            case SegmentKind.Field:
                                if (segment.IsBindingIn(s))
                                {
                                    // A field bound in this scope is written as the binding's text; with a
                                    // source map, its fallback may mark a placeholder.
                                    string bound = segment.BindingText(s);
                                    _state.NoteText(text.Pos, bound);
                                    // The placeholder area is opened only when a source map is
                                    // kept and placeholders are enabled, and the fallback
                                    // expression is then taken to be present.
                                    var fallback = _state.SourceMap != null && _state.Placeholders
                                        ? PlaceholderStart(pieces, segment.Fallback!.Eval(s), segment, text.Pos)
                                        : null;
                                    pieces.Add(new Piece(bound, classes, SegmentKind.Literal, Style: style));
                                    InlineAreaEnd(pieces, fallback);
                                    break;
                                }
                                // An unbound field keeps empty text; FieldSpan builds its span,
                                // with any suffix format.
                                pieces.Add(new Piece(string.Empty, classes, SegmentKind.Field, Style: style) { Span = FieldSpan(segment, s, text.Pos) });
                                break;
                            default:
                                // Other segment kinds become empty pieces of the same kind, with
                                // the outer classes and style.
                                pieces.Add(new Piece(string.Empty, classes, segment.Kind) { Style = style });
                                break;
                        }
                    }
                    break;
                case CElement { Kind: ElementKind.Br }:
                    // A line break adds a literal newline with no classes or style.
                    pieces.Add(new Piece("\n", null, SegmentKind.Literal));
                    break;
                case CElement { Kind: ElementKind.Footnote } fn:
                    // Footnotes, endnotes and side notes take the element's PlainText, so a layout
                    // field inside a note fails with AXT0313.
                    pieces.Add(new Piece(string.Empty, null, SegmentKind.Field) { Span = Rich.Footnote(PlainText(fn, s)) });
                    break;
                case CElement { Kind: ElementKind.Endnote } en:
                    pieces.Add(new Piece(string.Empty, null, SegmentKind.Field) { Span = Rich.Endnote(PlainText(en, s)) });
                    break;
                case CElement { Kind: ElementKind.SideNote } sn:
                    pieces.Add(new Piece(string.Empty, null, SegmentKind.Field) { Span = Rich.SideNote(PlainText(sn, s)) });
                    break;
                case CElement { Kind: ElementKind.IndexTerm } ix:
                    IndexTerm(pieces, ix, s, classes, style);
                    break;
                case CElement { Kind: ElementKind.InlineMark } im:
                    InlineMark(pieces, im, s);
                    break;
                case CElement { Kind: ElementKind.InlinePicture } ip:
                    InlinePicture(pieces, ip, s, classes, style);
                    break;
                case CElement { Kind: ElementKind.Tally } tl:
                    // A tally adds a hidden field built from its key and amount.
                    pieces.Add(new Piece(string.Empty, null, SegmentKind.Field)
                    {
                        Span = Field.Tally(Key(tl, s), TallyAmount(tl, s)), Hidden = true,
                    });
                    break;
                case CElement { Kind: ElementKind.FieldElement } fe:
                    pieces.Add(new Piece(string.Empty, classes, SegmentKind.Field, Style: style) { Span = FieldElement(fe, s) });
                    break;
                case CElement el:
                    // Any other element enters its CSS frame here, and the break taken for a
                    // hidden frame still runs LeaveCss in the finally block.
                    var frame = EnterCss(el, s, o[i], columns);
                    try
                    {
                        if (frame?.Hidden == true)
                        {
                            break;
                        }
                        // A heading adds a class from its level, so level 2 inside classes "x"
                        // becomes Join("x", "h2").
                        string inner = el.Kind switch
                        {
                            ElementKind.Strong => Join(classes, "strong"),
                            ElementKind.Em => Join(classes, "em"),
                            ElementKind.InlineLink or ElementKind.AttachmentLink => Join(classes, "link"),
                            ElementKind.Heading => Join(classes, "h" + HeadingLevel(el, s).ToString(CultureInfo.InvariantCulture)),
                            _ => classes,
                        };
                        inner = Join(inner, Classes(el, s));
                        var own = el.Kind switch
                        {
                            ElementKind.Span or ElementKind.Font or ElementKind.Styled => Style(el, s),
                            ElementKind.InlineLink => new SpanStyle(null, null, null, null, null, null, null, Link: InlineLink(el, s)),
                            ElementKind.AttachmentLink => new SpanStyle(null, null, null, null, null, null, null, Link: AttachmentLink(el, s)),
                            _ => null,
                        };
                        // With no outer style, the element's own style is used as it is, which is
                        // null for kinds that define none.
                        var combined = style == null ? own : style.Then(own);
                        // The area opens before the generated content and closes after it.
                        var area = InlineAreaStart(pieces, el);
                        if (frame != null)
                        {
                            Generated(pieces, frame, frame.Before, inner, combined);
                        }
                        if (el.I18nKey is string elementKey && Translate(elementKey, out string elementText))
                        {
                            var (elementTransform, elementSpace) = TextCss();
                            pieces.Add(new Piece(elementText, inner, SegmentKind.Literal, Style: combined) { Case = elementTransform, Space = elementSpace });
                        }
                        else
                        {
                            // Children inherit this element's joined classes and combined style,
                            // and their own frames nest inside this one.
                            Inline(pieces, el.Children.Select(n => (n, s)), inner, combined);
                        }
                        if (frame != null)
                        {
                            Generated(pieces, frame, frame.After, inner, combined);
                        }
                        InlineAreaEnd(pieces, area);
                    }
                    finally
                    {
                        LeaveCss(frame);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Opens an area for the element when a source map is kept, and maps the element's box to it.
    /// </summary>
    private ElementRef? InlineAreaStart(List<Piece> pieces, CElement element)
    {
        // Without a source map no marker is added and null is returned, which makes the matching
        // InlineAreaEnd do nothing.
        var map = _state.SourceMap;
        if (map == null)
        {
            return null;
        }
        // The reference is anonymous and named after the element's definition; MapBox ties the
        // element's box to it.
        var four = ElementRef.Anonymous(element.Definition.Name);
        pieces.Add(new Piece(string.Empty, null, SegmentKind.Field)
        {
            Span = Rich.Area(four, true), Hidden = true, Area = true,
        });
        MapBox(map, element, four);
        return four;
    }

    /// <summary>
    /// Opens an area for a value that is a template placeholder, and records its slot in the source map.
    /// </summary>
    private ElementRef? PlaceholderStart(List<Piece> pieces, object? value, Segment segment, SourcePos textPos)
    {
        // Both a source map and a TemplatePlaceholder value are needed, and otherwise no piece is
        // added.
        if (_state.SourceMap is not { } map || value is not TemplatePlaceholder slot)
        {
            return null;
        }
        var reference = ElementRef.Anonymous("placeholder");
        pieces.Add(new Piece(string.Empty, null, SegmentKind.Field)
        {
            Span = Rich.Area(reference, true), Hidden = true, Area = true,
        });
        // The segment's own position is recorded when it has one; otherwise the enclosing text's
        // position is used.
        map.AddPlaceholder(segment.Pos ?? textPos, slot.Path, reference);
        return reference;
    }

    /// <summary>
    /// Closes an area with a hidden end marker, and does nothing when the opening call returned
    /// null.
    /// </summary>
    private static void InlineAreaEnd(List<Piece> pieces, ElementRef? area)
    {
        if (area != null)
        {
            pieces.Add(new Piece(string.Empty, null, SegmentKind.Field)
            {
                Span = Rich.Area(area, false), Hidden = true, Area = true,
            });
        }
    }

    private void InlinePicture(List<Piece> pieces, CElement e, Scope s, string? classes, SpanStyle? style)
    {
        // When Picture yields an SVG it is drawn in preference to a raster image; with neither,
        // nothing is added.
        var (image, svg) = Picture(e, s);
        (double IntrinsicWidth, double IntrinsicHeight) natural;
        Action<PdfCanvas, Size> draw;
        if (svg != null)
        {
            natural = (svg.Width, svg.Height);
            draw = (canvas, size) => svg.Draw(canvas, 0, 0, size.Width, size.Height);
        }
        else if (image != null)
        {
            natural = image.GetUprightSizeInPoints();
            // The converted XObject is cached on the element only when the image is the element's
            // own Image; any other image is converted on every call.
            var xobject = ReferenceEquals(image, e.Image)
                ? e.XObject ?? (e.XObject = PdfImages.ToXObject(image))
                : PdfImages.ToXObject(image);
            var orientation = image.Orientation;
            draw = (canvas, size) => PdfImages.DrawImage(canvas, xobject, orientation, 0, 0, size.Width, size.Height);
        }
        else
        {
            return;
        }
        double? width = Length(e, "width", s);
        double? height = Length(e, "height", s);
        double w, h;
        (w, h) = (width, height) switch
        {
            (double cw, double ch) => (cw, ch),
            (double cw, null) => (cw, natural.IntrinsicWidth > 0 ? cw * natural.IntrinsicHeight / natural.IntrinsicWidth : cw),
            (null, double ch) => (natural.IntrinsicHeight > 0 ? ch * natural.IntrinsicWidth / natural.IntrinsicHeight : ch, ch),
            _ => natural,
        };
        // NaN, infinite, zero and negative sizes are all rejected, including ones taken from a
        // zero-sized natural picture.
        if (!double.IsFinite(w) || w <= 0 || !double.IsFinite(h) || h <= 0)
        {
            throw Fail(e.Pos, "AXT0313", $"<{e.Definition.Name}> needs a positive width and height; it has {w.ToString(CultureInfo.InvariantCulture)} × {h.ToString(CultureInfo.InvariantCulture)} points.");
        }
        double baselineShift = Length(e, "baseline-shift", s) ?? 0;
        var align = Value(e, "valign", s) is InlineAlign a ? a : InlineAlign.Baseline;
        // A source-map area is opened only for definitions named "image" or "svg".
        ElementRef? area = e.Definition.Name is "image" or "svg"
            ? InlineAreaStart(pieces, e) : null;
        pieces.Add(new Piece(string.Empty, classes, SegmentKind.Field, Style: style)
        {
            Span = Rich.Inline(w, h, draw, Str(e, "alt", s), baselineShift, align),
        });
        InlineAreaEnd(pieces, area);
    }

    /// <summary>
    /// Builds one set of the content for each value from 'from' to 'to' in steps, with the value bound to
    /// a variable, and hands the sets to the layout's first fit within the given height.
    /// </summary>
    private void FirstFit(IContent c, CElement e, Scope s)
    {
        double? height = Length(e, "height", s);
        double? from = Length(e, "from", s);
        double? to = Length(e, "to", s);
        double? step = Length(e, "step", s);
        if (height is not > 0 || from is null || to is null || step is not > 0)
        {
            throw Fail(e.Pos, "AXT0313", "<first-fit> needs a positive height and step, and a from and a to.");
        }
        // From 8 to 12 in steps of 1.5 gives floor(4 / 1.5) + 1 = 3 values: 8, 9.5 and 11. The
        // 1e-9 keeps exact multiples such as 0.3 / 0.1, which comes out as 2.9999999999999996,
        // from losing their last value.
        double count = Math.Floor(Math.Abs(to.Value - from.Value) / step.Value + 1e-9) + 1;
        // The 256 cap is checked before the render-wide loop budget, so a step that is too small
        // fails with its own message.
        if (count > 256)
        {
            throw Fail(e.Pos, "AXT0313",
                $"<first-fit> from {from.Value.ToString("0.###", CultureInfo.InvariantCulture)} to {to.Value.ToString("0.###", CultureInfo.InvariantCulture)} in steps of {step.Value.ToString("0.###", CultureInfo.InvariantCulture)} gives {count.ToString("0", CultureInfo.InvariantCulture)} values; it takes at most 256. Take a larger step.");
        }
        int limit = _state.Options.Limits.MaxLoopIterations;
        if (_state.LoopIterations + count > limit)
        {
            throw Fail(e.Pos, "AXT0308",
                $"The loops of this render run more than {limit} times (TemplateLimits.MaxLoopIterations).");
        }
        // The values are charged to the shared loop budget before any set is built.
        _state.LoopIterations += (int)count;
        string name = Str(e, "var", s) is { Length: > 0 } v ? v : "size";
        bool descending = to.Value < from.Value;
        var sets = new List<Action<IContent>>((int)count);
        for (int i = 0; i < count; i++)
        {
            // When to is less than from the values step downward, so the first set uses from in
            // both directions.
            double value = descending ? from.Value - i * step.Value : from.Value + i * step.Value;
            var inner = s.With(name, value);
            // Each set captures its own scope with the variable bound, and Blocks runs only when
            // layout invokes the set.
            sets.Add(content => Blocks(content, e.Children, inner));
        }
        // valign falls back to Top when it is missing or not a VerticalAlign.
        c.FirstFit(height.Value, sets,
            Value(e, "valign", s) is VerticalAlign va ? va : VerticalAlign.Top);
    }

    private void IndexTerm(List<Piece> pieces, CElement e, Scope s, string? classes, SpanStyle? style)
    {
        // The children are rendered into a separate list with the element's classes, so they can
        // give the term before they are appended.
        var inner = new List<Piece>();
        Inline(inner, e.Children.Select(n => (n, s)), Join(classes, Classes(e, s)), style);
        string? term = Str(e, "term", s);
        if (string.IsNullOrWhiteSpace(term))
        {
            // Normalization runs on a copy of the list, so the pieces appended later are left
            // unnormalized.
            var flat = new List<Piece>(inner);
            Normalize(flat);
            term = string.Concat(flat.Where(p => p.Kind == SegmentKind.Literal).Select(p => p.Text));
            if (string.IsNullOrWhiteSpace(term))
            {
                throw Fail(e.Pos, "AXT0313", "<index-term> needs a term: its content, or the term attribute.");
            }
        }
        // The hidden index marker goes just before the term's visible content, and the term is
        // trimmed.
        pieces.Add(new Piece(string.Empty, null, SegmentKind.Field)
        {
            Span = Rich.IndexTerm(term.Trim(), false, Str(e, "sub", s)), Hidden = true,
        });
        pieces.AddRange(inner);
    }

    /// <summary>
    /// The span of a field segment, formatted by its suffix when it has one.
    /// </summary>
    private static TextSpan FieldSpan(Segment segment, Scope s, SourcePos pos)
    {
        // The suffix is trimmed and then applied with the scope's culture. Without a suffix, the
        // unformatted span is returned.
        var span = UnformattedField(segment, s, pos);
        return segment.Suffix is { } suffix
            ? span.Format(suffix.Trim(), s.State.Culture)
            : span;
    }
}
