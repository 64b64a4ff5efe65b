/*
 * Turns the root element of a compiled template into calls on a document builder. Document-wide
 * settings are sent first: info, clock, tagging, word breaking, fonts, styles, bookmarks,
 * footnotes, endnotes, numbering and layers. Masters come next, then each top-level content
 * element in document order, dispatched by its kind. The CSS frame opened with StartCss and
 * EnterCss at the start is closed by FinishCss and LeaveCss after all content. Flows and merges
 * set the shared _letter field for the duration of their section call and clear it afterwards. The
 * region helpers at the end collect master headers and footers by their page selector.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Files;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Layout.Letters;
using Garrarix.Pdf.Templates.Css;
using Garrarix.Pdf.Text;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer
{
    void Document(IDocumentBuilder d, CElement root, Scope scope, string? lang)
    {
        StartCss();
        // The root is entered as sibling 0 of 1. The frame returned here is the one LeaveCss
        // closes at the very end.
        CssFrame css = EnterCss(root, scope, 0, 1);
        string? author = Str(root, "author", scope);
        string? subject = Str(root, "subject", scope);
        string? keywords = Str(root, "keywords", scope);
        string? creator = Str(root, "creator", scope);
        // A rich title takes precedence, and when there is one Info is called even if every other
        // entry is null.
        RichText? titleRich = RichAttribute(root, "title", scope);
        if (titleRich is RichText rich)
            d.Info(rich, author, subject, keywords, creator, lang);
        else
        {
            string? title = Str(root, "title", scope);
            // Without a rich title, Info is called only if at least one entry or the language is
            // set, so a bare root makes no Info call at all.
            if (title is not null || author is not null || subject is not null || keywords is not null || creator is not null || lang is not null)
                d.Info(title, author, subject, keywords, creator, lang);
        }
        TimeProvider? clock = _state.Options.Clock;
        if (clock is not null)
            d.Clock(clock);
        // A PDF/UA target reads the structure of the content, so the document is tagged; so is a view
        // copy, which is always converted to PDF/UA-1.
        if (_template.Accessibility is not null || _state.ViewCopy)
            d.Tagged();

        // 'word-breaks' switches the dictionaries on or off; otherwise the host's word breaker
        // applies. It is set before any text is measured, because a word broken differently
        // breaks the line around it differently.
        object? breaks = Value(root, "word-breaks", scope);
        // A boolean value picks the dictionary breaker when true and nothing when false, so false
        // leaves even the host's breaker unset. Any other value, including an unset attribute,
        // falls back to the host option.
        IWordBreaker? words = breaks is bool on ? (on ? DictionaryWords() : null) : _state.Options.WordBreaks;
        if (words is not null)
            d.WordBreaks(words);

        Action<IFontSet>? fonts = _state.Options.Fonts;
        IReadOnlyList<CssFontFace> faces = _template.Css?.FontFaces ?? Array.Empty<CssFontFace>();
        // The font set is configured only when the host supplies a callback or the stylesheet
        // declares faces; otherwise the builder keeps its own defaults.
        if (fonts is not null || faces.Count > 0)
        {
            ITextShaper? shaper = _state.Options.Shaper;
            d.Fonts(f =>
            {
                // Color glyphs and the shaper are registered before the host callback runs, so the
                // host's fonts are added to a set that already has them.
                f.ColorFonts(SvgColorGlyphs);
                if (shaper is not null)
                    f.Shaper(shaper);
                fonts?.Invoke(f);

                // A stylesheet's @font-face declarations are added after the host's own fonts, so
                // a face an author writes is the one that renders, where the host list is the base
                // and the stylesheet says what to change about it.
                foreach (CssFontFace face in faces)
                    f.Add(face.Family, face.Font);
            });
        }

        Action<IStyles>? styles = _template.Styles;
        // The template's style callback is passed through GuardStyles, so it runs wrapped for the
        // root element.
        if (styles is not null) Guard(root, () => d.Styles(GuardStyles(root, styles)));

        // Either attribute being present enables bookmarks, with a depth of 6 and a hidden panel
        // when the other value is missing.
        if (root["bookmarks"] is not null || root["bookmarks-panel"] is not null)
            d.Bookmarks(Int(root, "bookmarks", scope) ?? 6, Bool(root, "bookmarks-panel", scope) ?? false);

        // Footnotes default to Arabic numbering without symbols when only one of the two
        // attributes is given.
        if (root["footnote-numbering"] is not null || root["footnote-symbols"] is not null)
            d.Footnotes((Value(root, "footnote-numbering", scope) is FootnoteNumbering fn ? fn : FootnoteNumbering.Arabic),
                        Bool(root, "footnote-symbols", scope) ?? false);
        if (Value(root, "endnotes", scope) is EndnotePlacement ep)
        {
            // The endnote heading level defaults to 2, and the endnote call is made only when
            // 'endnotes' yields a placement.
            int level = Int(root, "endnotes-level", scope) ?? 2;
            Guard(root, () => d.Endnotes(ep, Str(root, "endnotes-title", scope), level));
        }

        // Only the first <numbering> inside the first <styles> child counts. When it exists it
        // wins over any numbering from the stylesheet.
        CElement? numbering = root.Children.OfType<CElement>().FirstOrDefault(e => e.Kind == ElementKind.Styles)
            ?.Children.OfType<CElement>().FirstOrDefault(e => e.Kind == ElementKind.Numbering);
        if (numbering is not null)
            Guard(numbering, () => d.Numbering(n => Numbering(n, numbering, scope)));
        else if (_template.Css?.Numbering is { } cssNumbering)
            Guard(root, () => d.Numbering(cssNumbering.Apply));

        // Layer declarations, before any content: document order becomes display order (and
        // when unset the z-order), and the OCG catalog stays insensible to how it is filled.
        foreach (CElement layer in root.Children.OfType<CElement>().Where(e => e.Kind == ElementKind.LayerDeclaration))
            Guard(layer, () => d.Layer(Str(layer, "name", scope).Trim(),
                Bool(layer, "visible", scope) ?? true,
                Str(layer, "parent", scope)?.Trim() is { Length: > 0 } p ? p : null));

        // Masters that are direct children of the root are built before any content, each
        // positioned among the masters only, so CSS sibling selectors see them as their own group.
        List<CElement> masters = root.Children.OfType<CElement>().Where(e => e.Kind == ElementKind.Master).ToList();
        for (int i = 0; i < masters.Count; i++)
        {
            CElement master = masters[i]; int index = i;
            Guard(master, () => InCss(master, scope, index, masters.Count, () => Master(d, master, scope)));
        }
        CssMasters(d, root);
        // Expand turns the root's children into the nodes to render, each paired with its own
        // scope. Siblings then gives each node its CSS position and the total count.
        List<(CNode Node, Scope Scope)> kept = Expand(root.Children, scope).ToList();
        (int[] indices, int count) = Siblings(kept);
        for (int k = 0; k < kept.Count; k++)
            if (kept[k].Node is CElement element)
            {
                int index = indices[k]; Scope s = kept[k].Scope;
                Guard(element, () => InCss(element, s, index, count, () =>
                {
                switch (element.Kind)
                {
                    // Direct children of the root were already built as masters above. Only
                    // masters produced by expansion are built here, so a declared master is never
                    // defined twice.
                    case ElementKind.Master: if (!root.Children.Contains(element)) Master(d, element, s); break;
                    case ElementKind.Flow:
                        {
                            PageNumbering(d, element, s);
                            double? spacing = Length(element, "spacing", s);
                            string? master = Str(element, "master", s);
                            // The first-page master, when one is named, decides the letter layout;
                            // otherwise the flow's own master does.
                            PageMasters? rules = PageRules(element, s, master);
                            _letter = LetterOf(rules?.First ?? master);
                            // Background children are split off from the content and drawn behind
                            // it on the map layer, each in its own guard.
                            List<CElement> backgrounds = element.Children.OfType<CElement>().Where(b => b.Kind == ElementKind.Background).ToList();
                            List<CNode> content = element.Children.Where(n => n is not CElement c || c.Kind != ElementKind.Background).ToList();
                            Action<ILayer>? background = backgrounds.Count == 0 ? null : layer =>
                                OnMapLayer(MapDepth.Behind, () => backgrounds.ForEach(b => Guard(b, () => BackgroundLayer(layer, b, s))));
                            // Print conventions begin a document or chapter on the right-hand
                            // page.
                            Action<IContent> body = content_ => { StartOnSide(content_, element, s); Blocks(content_, content, s, spacing); };
                            // Named page rules win over a single master name, which wins over a
                            // plain flow. The background decides which overload is called.
                            if (rules is not null)
                                if (background is not null) d.Section(rules, background, body); else d.Section(rules, body);
                            else if (master is not null)
                                if (background is not null) d.Section(master, background, body); else d.Section(master, body);
                            else if (background is not null) d.Flow(background, body);
                            else d.Flow(body);
                            // The letter is cleared once the builder call returns, so later
                            // elements do not inherit this flow's letter.
                            _letter = null;
                            break;
                        }
                    case ElementKind.Page:
                    case ElementKind.Spread:
                        // Pages and spreads share one path, and page numbering is applied before
                        // the page is built.
                        PageNumbering(d, element, s);
                        Page(d, element, s);
                        break;
                    case ElementKind.Merge:
                        Merge(d, element, s); break;
                    case ElementKind.LabelSheet:
                        LabelSheet(d, element, s); break;
                    case ElementKind.Story:
                        Story(d, element, s); break;
                    case ElementKind.Meta:
                        Meta(d, element, s); break;
                    case ElementKind.Attachment:
                        Attach(d, element, s); break;
                }
                }));
            }

        // Stylesheet output is finished only after every content element has been sent to the
        // builder.
        Guard(root, () => FinishCss(d, root));
        LeaveCss(css);
    }

    /// <summary>
    /// <c>start</c> begins a document or a chapter on a page of the named side.
    /// </summary>
    void StartOnSide(IContent content, CElement element, Scope scope)
    {
        // Only a side other than None breaks the page, so a missing or 'none' start adds nothing.
        if (Value(element, "start", scope) is BreakTo side and not BreakTo.None)
            content.PageBreak(side);
    }

    /// <summary>
    /// The named page rules of a flow: <c>master-first</c>, <c>master-last</c>,
    /// <c>master-left</c> and <c>master-right</c>, over the flow's own <c>master</c>.
    /// </summary>
    PageMasters? PageRules(CElement element, Scope scope, string? master)
    {
        // Example: master="body" with master-first="title" gives Default "body" and First "title".
        // With none of the four attributes set, the result is null and the caller falls back to
        // the single master or a plain flow.
        string? first = Str(element, "master-first", scope), last = Str(element, "master-last", scope);
        string? left = Str(element, "master-left", scope), right = Str(element, "master-right", scope);
        return first is null && last is null && left is null && right is null ? null
            : new PageMasters { Default = master, First = first, Last = last, Left = left, Right = right };
    }

    void Merge(IDocumentBuilder d, CElement element, Scope scope)
    {
        // The master and the page rules are read once in the outer scope. Page numbering and
        // spacing are read again in each loop scope, so they can differ per repetition.
        string? master = Str(element, "master", scope);
        PageMasters? rules = PageRules(element, scope, master);
        foreach (Scope inner in LoopScopes(element, scope))
        {
            PageNumbering(d, element, inner);
            double? spacing = Length(element, "spacing", inner);
            // Every repetition sets the letter for its own section and clears it after the section
            // call.
            _letter = LetterOf(rules?.First ?? master);
            Action<IContent> body = content => { StartOnSide(content, element, inner); Blocks(content, element.Children, inner, spacing); };
            if (rules is not null) d.Section(rules, body);
            else if (master is not null) d.Section(master, body);
            else d.Flow(body);
            _letter = null;
        }
    }

    /// <summary>
    /// A grid of labels with a piece of flow template in each, repeated for
    /// <c>for-each</c>/<c>loop</c>.
    /// </summary>
    /// <param name="d">The open document.</param>
    /// <param name="element">The <c>label-sheet</c> element.</param>
    /// <param name="scope">The scope outside the loop.</param>
    void LabelSheet(IDocumentBuilder d, CElement element, Scope scope)
    {
        // The format value is cast without a check. Padding defaults to 6 pt, skip to 0 and
        // overflow to Repeat.
        LabelFormat format = (LabelFormat)Value(element, "format", scope)!;
        double padding = Length(element, "padding", scope) ?? 6;
        int skip = Int(element, "skip", scope) ?? 0;
        Overflow overflow = Value(element, "overflow", scope) is Overflow o ? o : Overflow.Repeat;
        bool cutLines = Bool(element, "outlines", scope) == true;
        // NaN, infinity and negative padding are rejected, as is padding that leaves no inner
        // area. Example: on a 50 × 30 pt label, padding 15 fails because 30 >= 30, while 14.9
        // passes.
        if (!double.IsFinite(padding) || padding < 0 || 2 * padding >= Math.Min(format.Width, format.Height))
            throw Fail(element.Pos, "AXT0313", string.Create(CultureInfo.InvariantCulture, $"<label-sheet padding> is {padding:0.##} pt, but it must be zero or more and leave room on a {format.Width:0.##} × {format.Height:0.##} pt label of {format.Name}."));
        // Example: with 10 labels per sheet, skip can be 0 to 9, so at least one label on the
        // first sheet stays usable.
        if (skip < 0 || skip >= format.PerSheet)
            throw Fail(element.Pos, "AXT0313", $"<label-sheet skip> is {skip}, but between 0 and {format.PerSheet - 1} labels of a {format.Name} sheet can be skipped.");
        // Each loop scope fills one label with the element's children, and no spacing is passed.
        d.LabelSheet(format, LoopScopes(element, scope),
            (content, inner) => Blocks(content, element.Children, inner, null), padding, skip, overflow, cutLines);
    }

    /// <summary>The document information dictionary entry an <c>&lt;meta&gt;</c> writes.</summary>
    void Meta(IDocumentBuilder d, CElement element, Scope scope)
    {
        // The name must contain something other than whitespace. It is trimmed both for the key
        // check and for the entry written.
        string name = Str(element, "name", scope) is { } n && !string.IsNullOrWhiteSpace(n) ? n : throw
            Fail(element.Pos, "AXT0313", "<meta> needs a name, such as name=\"Version\".");
        string? problem = DocumentBuilder.MetadataKeyProblem(name.Trim());
        if (problem is not null) throw Fail(element.Pos, "AXT0313", "<meta name>: " + problem);

        // Rich content takes precedence, and a missing content attribute writes an empty string.
        if (RichAttribute(element, "content", scope) is RichText rich) d.Metadata(name.Trim(), rich);
        else d.Metadata(name.Trim(), Str(element, "content", scope) ?? string.Empty);
    }

    void PageNumbering(IDocumentBuilder d, CElement element, Scope scope)
    {
        // Numbering is changed only when 'page-numbering' yields a style, and counting then starts
        // at 1 unless page-start says otherwise.
        if (Value(element, "page-numbering", scope) is NumberStyle style)
            d.PageNumbering(style, Int(element, "page-start", scope) ?? 1, Str(element, "page-prefix", scope));
    }

    void Numbering(INumbering n, CElement numbering, Scope scope)
    {
        // The separator is taken as its raw written text, not evaluated in the scope.
        CAttr? separator = numbering["separator"];
        if (separator is not null) n.Separator(separator.Raw);
        // Only the exact value "section" restarts numbering per section; any other value, or none,
        // turns the restart off.
        n.RestartPerSection(Str(numbering, "restart", scope) == "section");
        foreach (CElement r in numbering.Children.OfType<CElement>())
            switch (r.Kind)
            {
                case ElementKind.NumberingLevel:
                    // A level defaults to number 1 and decimal style.
                    n.Level(Int(r, "n", scope) ?? 1, Str(r, "format", scope),
                        Value(r, "style", scope) is NumberStyle ls ? ls : NumberStyle.Decimal);
                    break;
                case ElementKind.NumberingAppendix:
                    // An appendix defaults to the format "{1}" in upper-alpha style.
                    n.Appendix(Str(r, "format", scope) ?? "{1}",
                        Value(r, "style", scope) is NumberStyle az ? az : NumberStyle.UpperAlpha);
                    break;
                case ElementKind.NumberingCaption:
                    // The caption kind is cast without a check. The separator is taken raw and
                    // defaults to ": ".
                    n.Caption((CaptionKind)Value(r, "kind", scope)!,
                        Str(r, "label", scope), Bool(r, "per-chapter", scope) ?? false,
                        r["separator"]?.Raw ?? ": ");
                    break;
            }
    }

    void Master(IDocumentBuilder d, CElement element, Scope scope)
    {
        string? name = Str(element, "name", scope);
        // A non-empty name defines a named master, and a missing or empty name defines an unnamed
        // one.
        if (name is { Length: > 0 }) d.Master(name, m => Master(element, m, scope));
        else d.Master(m => Master(element, m, scope));
        // Attachments inside a master are attached to the document after that master is defined,
        // each in its own guard.
        foreach (CElement attachment in element.Children.OfType<CElement>().Where(e => e.Kind == ElementKind.Attachment))
            Guard(attachment, () => Attach(d, attachment, scope));
    }

    /// <summary>
    /// An embedded file on the document: bytes under a name, with its media type,
    /// its <c>AFRelationship</c> (the role a consumer reads it in) and a description.
    /// </summary>
    void Attach(IDocumentBuilder d, CElement element, Scope scope)
    {
        // The name is trimmed before it is checked, so a name made only of spaces is rejected.
        string? name = Str(element, "name", scope)?.Trim();
        if (string.IsNullOrEmpty(name))
            throw Fail(element.Pos, "AXT0313", "<attachment> needs a name, such as name=\"audit.csv\".");

        ReadOnlyMemory<byte> bytes;
        string? mediaType;
        CAttr? locator = element["src"];
        // A <src> that was bound is re-read at render time, so the bytes can change between renders.
        if (locator is { Bound: not null })
        {
            string? source = Str(element, "src", scope)?.Trim();
            if (source is not { Length: > 0 })
                throw Fail(locator.Pos, "AXT0313",
                    $"<attachment name=\"{name}\"> has no content: its src (from '{locator.Raw}') is empty.");
            bool datum_ = PdfFileReference.KindOf(source) == PdfFileReferenceKind.Data;
            // When a list of wanted resources is being collected, the call only records non-data
            // sources and attaches nothing.
            if (_state.Wanted is not null)
            {
                if (!datum_) _state.Wanted.Add(source);
                return;
            }

            // Failures are reported in a fixed order: refused (AXT0123), then unreadable
            // (AXT0124), then missing (AXT0122).
            FetchedResource fetched = Fetch(locator, source, datum_);
            if (fetched.Refused is { } refused)
                throw Fail(locator.Pos, "AXT0123",
                    $"<attachment src=\"{Short(source)}\"> (from '{locator.Raw}') is refused by the resolver: {refused}");
            if (fetched.Failed is { } failed)
                throw Fail(locator.Pos, "AXT0124",
                    $"<attachment src=\"{Short(source)}\"> (from '{locator.Raw}') could not be read: {failed}");
            if (fetched.Data is not { } data)
                throw Fail(locator.Pos, "AXT0122", $"There is no resource '{Short(source)}' (from '{locator.Raw}').");
            bytes = data;
            mediaType = fetched.MediaType;
        }
        else
        {
            // Data the reference is of: the bytes a <data:> URI carried, taken once, when the
            // markup was read, so the same document is the same bytes every render.
            if (element.FileData is not { } inline) return;
            bytes = inline;
            mediaType = element.FileMediaType;
        }

        // A declared media-type wins. Otherwise the fetched type loses its parameters, so
        // "text/csv; charset=utf-8" becomes "text/csv", and an empty result becomes null.
        string? declared = Str(element, "media-type", scope)?.Trim();
        string? type = declared is { Length: > 0 }
            ? declared
            : mediaType?.Split(';')[0].Trim() is { Length: > 0 } m ? m : null;

        // The relationship defaults to Unspecified, and a blank description is passed as null.
        AFRelationship relationship = Value(element, "relationship", scope) is AFRelationship r
            ? r : AFRelationship.Unspecified;
        string? description = Str(element, "description", scope) is { } w && !string.IsNullOrWhiteSpace(w) ? w : null;

        d.Attach(name, bytes, type, relationship, description);
    }

    /// <summary>
    /// Bleed defaults to 0, and each mark is drawn only when its attribute is exactly true.
    /// </summary>
    void Boxes(CElement e, Scope s, Action<double, bool, bool, bool, string?> apply)
        => apply(Length(e, "bleed", s) ?? 0, Bool(e, "crop-marks", s) == true, Bool(e, "registration-marks", s) == true,
            Bool(e, "color-bars", s) == true, Str(e, "slug", s));

    /// <summary>
    /// A flowing story: the flow template of a named story, with the lines that say on which
    /// page it continues and from which page it is continued.
    /// </summary>
    /// <param name="d">The open document.</param>
    /// <param name="e">The <c>story</c> element.</param>
    /// <param name="s">The scope in force.</param>
    void Story(IDocumentBuilder d, CElement e, Scope s)
        => d.Story(Str(e, "name", s), content => Blocks(content, e.Children, s, null),
            ContinuationLine(e["continued-on"] is null ? "Continued on page {page}" : Str(e, "continued-on", s)),
            ContinuationLine(e["continued-from"] is null ? "Continued from page {page}" : Str(e, "continued-from", s)),
            Value(e, "overflow", s) is Overflow o ? o : Overflow.Repeat,
            Bool(e, "vertical-justify", s) == true);

    /// <summary>
    /// True when any header or footer of the master targets the last page or every page but the
    /// last.
    /// </summary>
    static bool HasLastRegions(CElement master)
        => master.Children.OfType<CElement>().Any(e => e.Kind is ElementKind.Header or ElementKind.Footer
            && e["page"]?.Parsed is string page && (page == "last" || page == "not-last"));

    /// <summary>
    /// Each region of the given kind is handed to apply with its page selector, and a missing or
    /// unknown selector means all pages.
    /// </summary>
    void PageRegions(CElement master, Scope scope, ElementKind kind, Func<HeaderPages, Action<IContent>, IMasterBuilder> apply)
    {
        List<CElement> children = master.Children.OfType<CElement>().ToList();
        foreach (CElement region in children.Where(e => e.Kind == kind))
        {
            // The position counts all element children of the master, so CSS sees headers and
            // footers among their siblings.
            int index = children.IndexOf(region);
            // The CSS frame is entered only when the builder runs this content, not when the
            // region is collected.
            Action<IContent> content = c => InCss(region, scope, index, children.Count, () => Blocks(c, region.Children, scope, null));
            HeaderPages pages = (region["page"]?.Parsed as string) switch
            {
                "first" => HeaderPages.First,
                "odd" => HeaderPages.Odd,
                "even" => HeaderPages.Even,
                "last" => HeaderPages.Last,
                "not-last" => HeaderPages.NotLast,
                _ => HeaderPages.All,
            };
            apply(pages, content);
        }
    }

    /// <summary>
    /// Folds regions into four slots: first, odd, even and all. A later region with the same
    /// selector replaces an earlier one, and 'last' or 'not-last' fall into the all slot.
    /// </summary>
    void Regions(CElement master, Scope scope, ElementKind kind,
        Action<Action<IContent>?, Action<IContent>?, Action<IContent>?, Action<IContent>?> apply)
    {
        Action<IContent>? first = null, odd = null, even = null, all = null;
        bool any = false;
        List<CElement> children = master.Children.OfType<CElement>().ToList();
        foreach (CElement region in children.Where(e => e.Kind == kind))
        {
            any = true;
            int index = children.IndexOf(region);
            Action<IContent> content = c => InCss(region, scope, index, children.Count, () => Blocks(c, region.Children, scope, null));
            switch (region["page"]?.Parsed as string ?? "all")
            {
                case "first": first = content; break;
                case "odd": odd = content; break;
                case "even": even = content; break;
                default: all = content; break;
            }
        }
        // A master with no region of this kind makes no apply call at all.
        if (!any) return;
        // Example: a single unmarked region gives apply(null, null, null, all). A first region
        // together with an unmarked one gives apply(first, all, all, null), so the unmarked
        // content fills the unset slots.
        if (first is null && odd is null && even is null) apply(null, null, null, all);
        else apply(first ?? all, odd ?? all, even ?? all, null);
    }
}
