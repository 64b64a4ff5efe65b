using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Layout.Letters;

/// <summary>
/// Laying out letters on a <see cref="ILetterStandard"/>: the master page of the standard, its fold and
/// punch marks, OMR marks and inserter codes, and the placing of content into the
/// <see cref="LetterZone"/>s of a letter.
/// </summary>
public static class LetterLayout
{
    /// <summary>
    /// The height of a blank line of a letter, in points.
    /// </summary>
    public const double BlankLine = 12.0;

    /// <summary>
    /// Slack in points for zone comparisons: a line must stay this far inside its zone's width, a
    /// tab stop may sit this far left of its zone, and a zero-width zone still gets this much width
    /// when placed.
    /// </summary>
    const double Tolerance = 0.01;

    /// <summary>
    /// A guard against a misconfigured <see cref="AddressWindowOptions.FontSize"/>: a type size is a
    /// few points, never hundreds, so a size beyond it is a bug, and it keeps the fit's arithmetic
    /// (<c>floor((size - minimum) / 0.5)</c>) clear of double overflow.
    /// </summary>
    const double MaxFontSize = 1000;

    /// <summary>
    /// The fit tries sizes in steps of this many points, from the starting size downward.
    /// </summary>
    const double FitStep = 0.5;

    /// <summary>
    /// Lays a letter on <paramref name="standard"/>: the paper and the page margins of its text field.
    /// </summary>
    /// <param name="master">The master page of the document.</param>
    /// <param name="standard">The layout standard.</param>
    /// <param name="letterhead">Content for the letterhead zone on the first page.</param>
    /// <param name="options">Which marks to draw; <see langword="null"/> uses the defaults.</param>
    public static IMasterBuilder Letter(this IMasterBuilder master, ILetterStandard standard,
        Action<IContent>? letterhead = null, LetterMasterOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(master);
        ArgumentNullException.ThrowIfNull(standard);
        options ??= LetterMasterOptions.Default;

        _ = standard.Zones; // fails on overlaps and zones off the page
        Margins m = standard.PageMargins;
        master.Size(standard.PageSize).Margin(top: m.Top, right: m.Right, bottom: m.Bottom, left: m.Left);

        // Masking with All drops any bits outside the defined flags, so an undefined value cannot
        // reach the mark drawing.
        LetterMarks marks = options.Marks & LetterMarks.All;
        var engine = master as MasterBuilder;
        if (engine != null)
        {
            engine.Spec.FirstPageBodyTop = standard.FirstPageBodyTop;
            // The standard's zones become regions of the master, and its guides travel with the document.
            foreach (var zone in standard.Zones)
            {
                // A first-of-section region of the same name is replaced by the standard's zone.
                engine.Spec.Regions.RemoveAll(r => r.FirstOfSection && r.Name == zone.Name);
                if (!engine.Spec.Regions.Exists(r => r.Name == zone.Name))
                    engine.Spec.Regions.Add(new(zone.Name, new(zone.Left, zone.Top, zone.Width, zone.Height), null, true));
            }
            // The guides are built from the same zones, windows and fold marks that LetterGuides
            // draws, so inspection and the drawn guides agree.
            engine.Spec.LetterGuides = new(standard.Name, InspectedGuides(standard));
        }

        // Without the engine, the header reserves the space down to the first page's body.
        double spacer = standard.FirstPageBodyTop - m.Top - 6;
        master.Header(first: h =>
        {
            // An empty canvas of this height draws nothing and only pushes the header down to
            // where the body starts.
            if (engine == null) h.Canvas(Math.Max(spacer, 0), static (_, _) => { });
            if (letterhead != null)
                h.OnThisPage(l => l.Place(standard.Letterhead, letterhead));
            // Marks go either into the header of the first page or onto the background of every
            // page, never both, so they are never stroked twice.
            if (marks != LetterMarks.None && !options.MarksOnEveryPage)
                h.OnThisPage(l => l.FoldMarks(standard, marks, options.MarkStyle, visibility: options.MarksVisibility));
        });
        if (marks != LetterMarks.None && options.MarksOnEveryPage)
            // Marks on every page go on the background.
            master.Background(l => l.FoldMarks(standard, marks, options.MarkStyle, visibility: options.MarksVisibility));
        if (options.Omr is { } omr)
        {
            // The clash check runs here, while the master is built, so a band that a mark crosses
            // throws before any page is laid out. A null style is treated as the default, matching
            // what FoldMarks draws.
            CheckOmrClear(standard, marks, options.MarkStyle ?? LetterMarkStyle.Default, omr);
            master.Background(l => l.Omr(omr));
        }
        if (options.InserterCode is { } code)
        {
            // Checked with the same style and marks that FoldMarks will draw.
            CheckCodeClear(standard, marks, options.MarkStyle ?? LetterMarkStyle.Default, code);
            master.Background(l => l.InserterCode(code));
        }
        if (options.Guides)
            master.Foreground(l => l.LetterGuides(standard));

        // The same footer serves both later parameters of Footer; the first gets an empty one.
        static void Number(IContent f) =>
            f.Text($"{Field.SectionPageNumber()} / {Field.SectionPageCount()}", size: 8, align: Align.Right);

        if (options.PageNumbers)
            master.Footer(_ => { }, Number, Number);
        return master;
    }

    /// <summary>
    /// Adds one letter to <paramref name="document"/> per item: a section of this master page when
    /// <paramref name="master"/> is given, otherwise a flow (which carries its section's master).
    /// </summary>
    public static IDocumentBuilder Letters<T>(this IDocumentBuilder document, string? master,
        IEnumerable<T> items, Action<IContent, T> letter)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(letter);
        // Items are enumerated once, lazily. Each item becomes its own section or flow, and an
        // empty sequence adds nothing.
        foreach (var item in items)
        {
            if (master != null)
                document.Section(master, c => letter(c, item));
            else
                document.Flow(c => letter(c, item));
        }
        return document;
    }

    /// <summary>
    /// The fold and punch marks of a standard, stroked in a layer's own coordinates (bottom-left
    /// origin, in points): each mark starts <see cref="LetterMarkStyle.Inset"/> from the left edge
    /// and runs for its length. Where no mark is selected, none are drawn.
    /// </summary>
    /// <param name="when">A predicate for the pages that carry the marks; <see langword="null"/> draws them on every page.</param>
    public static ILayer FoldMarks(this ILayer layer, ILetterStandard standard,
        LetterMarks marks = LetterMarks.All, LetterMarkStyle? style = null,
        Func<PageInfo, bool>? when = null, Visibility visibility = Visibility.Always)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(standard);
        style ??= LetterMarkStyle.Default;

        // Each entry is a mark's distance from the top of the paper and the length of its stroke.
        List<(double Top, double Length)> selected = [];
        if (marks.HasFlag(LetterMarks.Fold))
            selected.AddRange(standard.FoldMarks.Select(m => (m.Top, style.FoldLength)));
        if (marks.HasFlag(LetterMarks.Punch) && standard.PunchMark is { } punch)
            selected.Add((punch.Top, style.PunchLength));
        // With nothing selected, no canvas is added to the layer.
        if (selected.Count == 0)
            return layer;

        return layer.Canvas((canvas, size) =>
        {
            // The marks are tagged as an artifact, so they stay out of the document's tagged
            // content.
            canvas.BeginMarkedContent("Artifact").SaveState().SetStrokeColor(DeviceGray.Black).SetLineWidth(style.LineWidth);
            foreach (var (top, length) in selected)
            {
                // Marks are measured from the top edge of the paper; PDF space runs up from the bottom.
                double y = size.Height - top;
                canvas.MoveTo(style.Inset, y).LineTo(style.Inset + length, y);
            }
            canvas.Stroke().RestoreState().EndMarkedContent();
        }, when, visibility: visibility);
    }

    /// <summary>
    /// The OMR read marks of a letter (<paramref name="marks"/>), drawn per page from the final layout.
    /// </summary>
    /// <param name="layer">The background layer of a letter's master page.</param>
    /// <param name="marks">The marks.</param>
    /// <param name="when">A predicate for the pages that carry the marks; <see langword="null"/> draws them on every page.</param>
    public static ILayer Omr(this ILayer layer, OmrMarks marks, Func<PageInfo, bool>? when = null)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(marks);
        if (layer is not LayerBuilder draw)
            throw new ArgumentException("OMR marks need a layer of a document built with Pdf.Compose: they follow the final layout.", nameof(layer));
        // PartCanvas supplies each page's position within its part, which the marks encode.
        return draw.PartCanvas((canvas, size, part) => DrawOmr(canvas, size, part, marks), when, marks.Visibility);
    }

    /// <summary>
    /// The inserter code of a letter (<paramref name="code"/>), drawn per page from the final layout.
    /// </summary>
    /// <param name="layer">The background layer of a letter's master page.</param>
    /// <param name="code">The inserter code.</param>
    /// <param name="when">A predicate for the pages that carry the code; <see langword="null"/> draws it on every page.</param>
    public static ILayer InserterCode(this ILayer layer, ISheetCode code, Func<PageInfo, bool>? when = null)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(code);
        if (layer is not LayerBuilder draw)
            throw new ArgumentException("An inserter code needs a layer of a document built with Pdf.Compose: it follows the final layout.", nameof(layer));
        return draw.PartCanvas((canvas, size, part) => DrawCode(canvas, size, part, code), when, code.Shows);
    }

    static void DrawCode(PdfCanvas canvas, Size size, PartPosition part, ISheetCode code)
    {
        // An unknown position counts as page 1 of 1.
        (int page, int count) = part.IsKnown ? (part.Page, part.Count) : (1, 1);
        // A set number below 1 is drawn as set 1.
        code.Draw(canvas, PdfRectangle.FromSize(0, 0, size.Width, size.Height), Math.Max(part.Set, 1), page, count, code.PrintsDuplex);
    }

    /// <summary>Rejects a <see cref="LetterLayout.InserterCode(ILayer, ISheetCode, Func{PageInfo, bool}?)"/>
    /// that a fold or punch mark runs into.</summary>
    static void CheckCodeClear(ILetterStandard standard, LetterMarks marks, LetterMarkStyle style, ISheetCode code)
    {
        // Only a code on the left edge shares the marks' edge.
        if (code.SheetEdge != OmrEdge.Left)
            return;
        var (left, top, width, height) = code.Area();
        foreach (var (mark, length) in DrawnMarks(standard, marks, style))
            // A mark crosses the code's band: within its height, and its own Inset run to its Length.
            if (mark.Top >= top && mark.Top <= top + height && style.Inset < left + width && style.Inset + length > left)
                throw new InvalidOperationException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"The {mark.Kind.ToString().ToLowerInvariant()} mark '{mark.Name}' at {mark.TopMm:0.##} mm runs into the inserter code " +
                    $"({LetterZone.ToMm(top):0.##} to {LetterZone.ToMm(top + height):0.##} mm from the top). Move the code with its Top or Inset, " +
                    $"or leave the mark out with LetterMasterOptions.Marks."));
    }

    static List<(LetterMark Mark, double Length)> DrawnMarks(ILetterStandard standard, LetterMarks marks, LetterMarkStyle style)
    {
        List<(LetterMark Mark, double Length)> selected = [];
        if (marks.HasFlag(LetterMarks.Fold))
            selected.AddRange(standard.FoldMarks.Select(m => (m, style.FoldLength)));
        if (marks.HasFlag(LetterMarks.Punch) && standard.PunchMark is { } punch)
            selected.Add((punch, style.PunchLength));
        return selected;
    }

    static void DrawOmr(PdfCanvas canvas, Size size, PartPosition part, OmrMarks marks)
    {
        // An unknown position counts as page 1 of 1.
        var (page, count) = part.IsKnown ? (part.Page, part.Count) : (1, 1);
        marks.Draw(canvas, 0, size.Height, size.Width, page, count, marks.Duplex);
    }

    /// <summary>Rejects an <see cref="LetterLayout.Omr"/> band that a fold or punch mark runs into.</summary>
    static void CheckOmrClear(ILetterStandard standard, LetterMarks marks, LetterMarkStyle style, OmrMarks omr)
    {
        // Only a band on the left edge shares the marks' edge.
        if (omr.Edge != OmrEdge.Left)
            return;
        var drawn = DrawnMarks(standard, marks, style);
        // The band reaches half a pitch above the first position and half a pitch below the last.
        // For example, Top 100 with a pitch of 12 starts the band at 94.
        double top = omr.Top - omr.Pitch / 2;
        double bottom = omr.PositionTop(omr.Positions - 1) + omr.Pitch / 2;
        foreach (var (mark, length) in drawn)
            // A mark crosses the band: between its ends and with both Inset runs overlapping in x.
            if (mark.Top > top && mark.Top < bottom && style.Inset < omr.Inset + omr.Length && style.Inset + length > omr.Inset)
                throw new InvalidOperationException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"The {mark.Kind.ToString().ToLowerInvariant()} mark '{mark.Name}' at {mark.TopMm:0.##} mm lies among the OMR marks " +
                    $"({LetterZone.ToMm(top):0.##} to {LetterZone.ToMm(bottom):0.##} mm from the top). Move the OMR marks with OmrMarks.Top or Inset, " +
                    $"or leave the mark out with LetterMasterOptions.Marks."));
    }

    /// <summary>
    /// The zones and fold marks of a standard, stroked in a layer's own coordinates: the zones in
    /// blue, the envelope windows as red dash, the fold marks as grey dots.
    /// </summary>
    /// <param name="when">A predicate for the pages that carry the guides; <see langword="null"/> draws them on the first page only.</param>
    public static ILayer LetterGuides(this ILayer layer, ILetterStandard standard,
        Func<PageInfo, bool>? when = null, Visibility visibility = Visibility.ScreenOnly)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(standard);
        // Envelopes whose window cannot be placed on this standard are left out, not drawn.
        List<(string Name, LetterZone Window)> windows = [.. standard.Envelopes
            .Select(e => (e.Name, Window: TryWindow(e, standard)))
            .Where(w => w.Window != null)];

        return layer.Canvas((canvas, size) =>
        {
            // The guides are tagged as an artifact and drawn in a saved state, so their colours,
            // dashes and line width do not leak into later drawing.
            canvas.BeginMarkedContent("Artifact").SaveState().SetLineWidth(0.3);
            canvas.SetStrokeColor(DeviceRgb.Of(0.1, 0.4, 0.85));
            foreach (var zone in standard.Zones)
                canvas.Rectangle(zone);
            canvas.Stroke();
            // The dash set here stays in force until the next SetDash, so the fold lines below
            // replace it rather than inherit it.
            canvas.SetStrokeColor(DeviceRgb.Of(0.85, 0.1, 0.1)).SetDash([3, 2], 0);
            foreach (var (_, window) in windows)
                canvas.Rectangle(window!);
            canvas.Stroke();
            canvas.SetStrokeColor(DeviceGray.Of(0.5)).SetDash([1, 2], 0);
            foreach (var mark in standard.FoldMarks)
                canvas.MoveTo(0, size.Height - mark.Top).LineTo(size.Width, size.Height - mark.Top);
            canvas.Stroke();
            canvas.SetFillColor(DeviceRgb.Of(0.1, 0.4, 0.85)).BeginText()
                .SetFont(PdfStandardFont.Helvetica, 5);
            foreach (var zone in standard.Zones)
                canvas.SetTextMatrix(1, 0, 0, 1, zone.Left + 1.5, size.Height - zone.Top - 6).ShowText(zone.Name);
            canvas.SetFillColor(DeviceRgb.Of(0.85, 0.1, 0.1));
            foreach (var (name, window) in windows)
                canvas.SetTextMatrix(1, 0, 0, 1, window!.Left + 1.5, size.Height - window.Bottom + 2).ShowText("envelope " + name);
            canvas.EndText().RestoreState().EndMarkedContent();
        }, when ?? (static p => p.IsFirst), visibility);
    }

    /// <summary>
    /// Adds the rectangle of a letter zone to the canvas path, in PDF space (bottom-left origin, in
    /// points).
    /// </summary>
    public static PdfCanvas Rectangle(this PdfCanvas canvas, LetterZone zone)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(zone);
        var r = zone.Rectangle;
        return canvas.Rectangle(r.Left, r.Bottom, r.Width, r.Height);
    }

    /// <summary>Content in a block the width of a zone, anchored at its corner.</summary>
    public static IContent Place(this IContent content, LetterZone zone, Action<IContent> place)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(place);
        return content.OnThisPage(l => l.Place(zone, place));
    }

    /// <summary>
    /// Content in a block held to a zone, as <see cref="Place(ILayer, LetterZone, Overflow, Action{IContent}, Func{PageInfo, bool}?, bool, Visibility)"/>
    /// lays it out.
    /// </summary>
    public static IContent Place(this IContent content, LetterZone zone, Overflow overflow,
        Action<IContent> place)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(place);
        CheckOverflow(overflow);
        return content.OnThisPage(l => l.Place(zone, overflow, place));
    }

    /// <summary>
    /// Content in a block the width of a letter zone, anchored at its corner.
    /// </summary>
    /// <param name="when">A predicate for the pages that carry the block; <see langword="null"/> places it on every page.</param>
    /// <param name="avoid">Whether the flow keeps clear of the block.</param>
    /// <param name="artifact">Whether the block is a page artifact.</param>
    /// <param name="contentLayer">The optional content group (layer) of the block.</param>
    public static ILayer Place(this ILayer layer, LetterZone zone, Action<IContent> place,
        Func<PageInfo, bool>? when = null, bool avoid = false, Visibility visibility = Visibility.Always,
        LayerArtifact? artifact = null, string? contentLayer = null)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(place);
        // The width is held to at least Tolerance, so a zero-width zone still yields a positive
        // block width.
        return layer.Place(new(zone.Left, zone.Top), Math.Max(zone.Width, Tolerance), place, when,
            avoid, visibility, artifact: artifact, layer: contentLayer);
    }

    /// <summary>
    /// Content held to the height of a letter zone: the width of the zone, anchored at its corner, and
    /// at most its height. Content too tall for the zone follows <paramref name="overflow"/>.
    /// </summary>
    public static ILayer Place(this ILayer layer, LetterZone zone, Overflow overflow,
        Action<IContent> place, Func<PageInfo, bool>? when = null, bool avoid = false,
        Visibility visibility = Visibility.Always)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(place);
        CheckOverflow(overflow);
        if (layer is not LayerBuilder engine)
            throw new ArgumentException(
                "Content held to the height of a zone needs a layer of a document built with Pdf.Compose: the layout engine measures it.",
                nameof(layer));
        // The engine measures the content and applies the overflow rule. The description names the
        // zone in any overflow message.
        return engine.PlaceWithin((zone.Left, zone.Top), Math.Max(zone.Width, Tolerance), zone.Height, overflow,
            "The content of the zone '" + zone.Name + "'", place, when, avoid, visibility);
    }

    static void CheckOverflow(Overflow overflow)
    {
        // This rejects numbers cast to Overflow that name no member.
        if (!Enum.IsDefined(overflow))
            throw new ArgumentOutOfRangeException(nameof(overflow), overflow, "Unknown overflow.");
    }

    /// <summary>
    /// A block on the section's first page only: on an engine builder the block is owed to the first
    /// page it is laid on; elsewhere it goes on the current page.
    /// </summary>
    static IContent OnFirstPage(IContent content, string what, Action<ILayer> layer)
    {
        // Outside the engine there is no way to defer placement, so the block lands on the page
        // being built now.
        if (content is not ContentBuilder builder)
            return content.OnThisPage(layer);
        return builder.AddOnFirstPage(layer, what);
    }

    /// <summary>
    /// The address window of a letter standard: the return address and the recipient at their zones'
    /// top edges, fitted in 0.5 pt steps from <see cref="AddressWindowOptions.FontSize"/>; see
    /// <see cref="AddressWindow(IContent, ILetterStandard, IReadOnlyList{string}?, IReadOnlyList{string}, IReadOnlyList{string}?, AddressWindowOptions?)"/>.
    /// </summary>
    /// <param name="sender">The sender address of the return address line; <see langword="null"/> leaves the line to the letterhead.</param>
    /// <param name="remarks">Endorsements and remarks shown in the remark zone.</param>
    /// <param name="options">Typeface, type size and the rest; <see langword="null"/> uses the defaults.</param>
    public static IContent AddressWindow(this IContent content, ILetterStandard standard,
        PostalAddress? sender, PostalAddress recipient,
        IReadOnlyList<string>? remarks = null, AddressWindowOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(standard);
        ArgumentNullException.ThrowIfNull(recipient);
        options ??= AddressWindowOptions.Default;
        // The country that addresses are formatted for is taken from the options first, then the
        // sender, then the standard.
        string country = options.SenderCountry ?? (sender == null ? standard.Country : sender.Country);
        string? language = options.Language ?? sender?.Language;
        return content.AddressWindow(standard, sender?.Lines(country, language), recipient.Lines(country, language), remarks, options);
    }

    /// <summary>
    /// The address window of a letter standard: the return address and the recipient at their zones'
    /// top edges.
    /// </summary>
    /// <remarks>
    /// Every line is one line in the envelope window: the zone is measured over its width as well as its
    /// height. The type is fitted to the zones from <see cref="AddressWindowOptions.FontSize"/>
    /// down in 0.5 pt steps to <see cref="AddressWindowOptions.MinFontSize"/>. With a registered
    /// <see cref="AddressWindowOptions.FontFamily"/> the fit measures with the embedded font's advances
    /// in the layout engine; on the standard faces with their AFM metrics.
    /// </remarks>
    /// <param name="recipient">The recipient address block, one line each.</param>
    /// <param name="sender">The sender address of the return address line; <see langword="null"/> or empty leaves the line to the letterhead.</param>
    /// <param name="remarks">Endorsements and remarks shown in the remark zone.</param>
    /// <param name="options">Typeface, type size and the rest; <see langword="null"/> uses the defaults.</param>
    /// <exception cref="ArgumentException">
    /// The recipient is empty, or a line has a character the font of
    /// <paramref name="options"/> cannot show.
    /// </exception>
    public static IContent AddressWindow(this IContent content, ILetterStandard standard,
        IReadOnlyList<string>? sender, IReadOnlyList<string> recipient, IReadOnlyList<string>? remarks = null,
        AddressWindowOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(standard);
        ArgumentNullException.ThrowIfNull(recipient);
        options ??= AddressWindowOptions.Default;

        // A null chain means a standard face, which can be measured at once. A chain means a
        // registered family, which the engine measures later.
        var (family, chain) = Family(options);
        if (chain == null)
        {
            // The standard faces measure through the Adobe metrics, available right away.
            var planned = Plan(standard, sender, recipient, remarks, options,
                AddressFont.Standard(FontFamilies.Face(family, false, false)));
            return OnFirstPage(content, WindowOf(standard),
                l => Place(l, planned, options.KeepFlowClear ? standard.AddressWindow : null));
        }

        // A registered font measures through the layout engine's registry, whose widths exist at
        // layout time: the plan runs there.
        if (content is not ContentBuilder builder)
            throw new NotSupportedException("An address window in a registered font is measured by the layout engine; "
                + content.GetType().Name + " cannot measure it.");
        // This call has no font, so it only checks its arguments. It throws on an empty recipient,
        // a missing zone or bad sizes, and it does so now rather than at layout time. Its result
        // is discarded.
        Plan(standard, sender, recipient, remarks, options, null);
        // The lines are cleaned here so the deferred plan sees the same lines. Cleaning an already
        // cleaned list leaves it unchanged.
        var lines = Clean(sender);
        var to = Clean(recipient);
        var notes = Clean(remarks);
        return builder.AddWithFonts((c, fonts) =>
        {
            // Here the fit measures with the document's own fonts and fallbacks, exactly as they
            // are typeset.
            var planned = Plan(standard, lines, to, notes, options, AddressFont.Registered(fonts, family, chain));
            OnFirstPage(c, WindowOf(standard),
                l => Place(l, planned, options.KeepFlowClear ? standard.AddressWindow : null));
        });
    }

    /// <summary>
    /// The blocks the address window of a standard places, with the fit that
    /// <see cref="AddressWindow(IContent, ILetterStandard, PostalAddress?, PostalAddress, IReadOnlyList{string}?, AddressWindowOptions?)"/>
    /// resolves: each block's zone and type size.
    /// </summary>
    /// <remarks>
    /// Only a standard face can be planned here; for a registered
    /// <see cref="AddressWindowOptions.FontFamily"/> pass its fonts to the overload that takes them.
    /// </remarks>
    public static IReadOnlyList<AddressBlock> PlanAddress(ILetterStandard standard,
        IReadOnlyList<string>? sender, IReadOnlyList<string> recipient, IReadOnlyList<string>? remarks = null,
        AddressWindowOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(standard);
        ArgumentNullException.ThrowIfNull(recipient);
        options ??= AddressWindowOptions.Default;
        var (family, chain) = Family(options);
        if (chain != null)
            throw new ArgumentException(
                $"The font family '{options.FontFamily}' is not a standard face. Pass the fonts that have it: " +
                $"PlanAddress(…, fonts: f => f.Add(\"{chain.Split(',')[0]}\", \"font.ttf\")), as the document adds them with d.Fonts(…).",
                nameof(options));
        return Plan(standard, sender, recipient, remarks, options,
            AddressFont.Standard(FontFamilies.Face(family, false, false)));
    }

    /// <inheritdoc cref="PlanAddress(ILetterStandard, IReadOnlyList{string}?, IReadOnlyList{string}, IReadOnlyList{string}?, AddressWindowOptions?)"/>
    /// <remarks>
    /// With <see cref="AddressWindowOptions.FontFamily"/> naming a registered family, the
    /// <paramref name="fonts"/> are added to a pool of their own, as the document's
    /// <c>d.Fonts(…)</c> call adds them, so the fit measures the typeface the engine will typeset.
    /// </remarks>
    public static IReadOnlyList<AddressBlock> PlanAddress(ILetterStandard standard,
        IReadOnlyList<string>? sender, IReadOnlyList<string> recipient, IReadOnlyList<string>? remarks,
        AddressWindowOptions options, Action<IFontSet> fonts)
    {
        ArgumentNullException.ThrowIfNull(standard);
        ArgumentNullException.ThrowIfNull(recipient);
        ArgumentNullException.ThrowIfNull(fonts);
        // The ?? still covers a null passed for the non-nullable options parameter.
        options ??= AddressWindowOptions.Default;
        var (family, chain) = Family(options);
        if (chain == null)
            return Plan(standard, sender, recipient, remarks, options,
                AddressFont.Standard(FontFamilies.Face(family, false, false)));
        // The same kind of pool the layout engine gets, so the plan and the print agree.
        LayoutFonts pool = new();
        fonts(pool);
        AddressFont measured;
        try
        {
            measured = AddressFont.Registered(pool, family, chain);
        }
        catch (InvalidOperationException e)
        {
            // The error is rethrown as an ArgumentException naming options, matching the other
            // rejections of the family.
            throw new ArgumentException(e.Message, nameof(options), e);
        }
        return Plan(standard, sender, recipient, remarks, options, measured);
    }

    static List<AddressBlock> Plan(ILetterStandard standard,
        IReadOnlyList<string>? sender, IReadOnlyList<string> recipient, IReadOnlyList<string>? remarks,
        AddressWindowOptions options, AddressFont? font /* null: the engine measures (and checks) */)
    {
        // Clean splits, trims and drops blank lines, so a recipient made only of blank strings
        // counts as empty.
        var lines = Clean(recipient);
        if (lines.Count == 0)
            throw new ArgumentException("The recipient address has no lines.", nameof(recipient));
        font?.Check(lines, "The recipient address", nameof(recipient));
        // At most three blocks are produced: remarks, the return address and the recipient, in
        // that order.
        List<AddressBlock> result = new(3);
        // Remarks and endorsements sit at their zone's bottom edge, growing upward as lines are added.
        var remarkLines = Clean(remarks);
        if (remarkLines.Count > 0)
        {
            var zone = standard.RemarkZone
                ?? throw new ArgumentException(standard.Name + " has no zone for endorsements and remarks.", nameof(remarks));
            font?.Check(remarkLines, "The remarks", nameof(remarks));
            double size = Fit(remarkLines, zone, options.RemarkFontSize, options.MinRemarkFontSize,
                options.LineHeight, "The remarks", standard, font);
            result.Add(new(AddressPart.Remarks, zone,
                zone.Bottom - remarkLines.Count * size * options.LineHeight,
                remarkLines, size, options.LineHeight, false, font?.Face) { FontFamily = font?.Chain });
        }
        var sen = Clean(sender);
        if (sen.Count > 0)
        {
            var zone = standard.ReturnAddressLine
                ?? throw new ArgumentException(standard.Name
                    + " has no return address line; put the sender in the letterhead.", nameof(sender));
            // The whole sender becomes one line, joined by the separator. It is fitted and checked
            // as a single line, because the return address line holds exactly one.
            List<string> returnLine = [string.Join(options.ReturnLineSeparator, sen)];
            font?.Check(returnLine, "The return address", nameof(sender));
            double size = Fit(returnLine, zone, options.ReturnLineFontSize, options.MinReturnLineFontSize,
                options.LineHeight, "The return address", standard, font);
            result.Add(new(AddressPart.ReturnAddress, zone, zone.Top, returnLine, size, options.LineHeight,
                options.UnderlineReturnLine, font?.Face) { FontFamily = font?.Chain });
        }
        // The recipient is always fitted last and always present. Its zone is the standard's
        // recipient zone, with no null check.
        double recipientSize = Fit(lines, standard.RecipientZone, options.FontSize, options.MinFontSize,
            options.LineHeight, "The recipient address", standard, font);
        result.Add(new(AddressPart.Recipient, standard.RecipientZone, standard.RecipientZone.Top, lines,
            recipientSize, options.LineHeight, false, font?.Face) { FontFamily = font?.Chain });
        return result;
    }

    static string WindowOf(ILetterStandard standard) => "The address window of " + standard.Name;

    /// <summary>
    /// Places the plan on a layer: each block at its zone's left edge and its own top, set by the
    /// engine's typesetter. With a <paramref name="window"/>, the window and the blocks' zones are
    /// kept clear of the flow.
    /// </summary>
    static void Place(ILayer layer, List<AddressBlock> plan, LetterZone? window)
    {
        foreach (var block in plan)
            layer.Place(new(block.Zone.Left, block.Top), Math.Max(block.Zone.Width, Tolerance), c => MeasuredText(c, block));
        if (window != null)
            foreach (var zone in plan.Select(b => b.Zone).Prepend(window).Distinct())
                layer.Place(new(zone.Left, zone.Top), Math.Max(zone.Width, Tolerance),
                    content => content.Canvas(Math.Max(zone.Height, Tolerance), static (_, _) => { }),
                    avoid: true, artifact: LayerArtifact.Layout);
    }

    /// <summary>
    /// An information-block table (e.g. a booking confirmation's contact details) in a letter zone: a
    /// two-column grid of caption and value at <paramref name="size"/>, on the first page.
    /// </summary>
    public static IContent InformationBlock(this IContent content, ILetterStandard standard,
        IReadOnlyList<(string Caption, string Value)> rows, double size = 8)
        => content.InformationBlock(standard, rows, size, Overflow.Fail);

    /// <summary>
    /// An information-block table in a letter zone, at <paramref name="size"/> pt rows; content too
    /// tall for the zone follows <paramref name="overflow"/> on an engine layer.
    /// </summary>
    public static IContent InformationBlock(this IContent content, ILetterStandard standard,
        IReadOnlyList<(string Caption, string Value)> rows, double size, Overflow overflow)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(standard);
        ArgumentNullException.ThrowIfNull(rows);
        CheckOverflow(overflow);
        var zone = standard.InformationBlock
            ?? throw new ArgumentException(standard.Name + " has no information block.", nameof(standard));
        var what = "The information block of " + standard.Name;
        return OnFirstPage(content, what, l =>
        {
            if (l is LayerBuilder engine)
                engine.PlaceWithin((zone.Left, zone.Top), Math.Max(zone.Width, Tolerance), zone.Height, overflow,
                    what, Block, null, false, Visibility.Always);
            else
                l.Place(zone, Block);
        });

        // The caption column sizes to its widest caption, and the value column takes the rest of
        // the zone's width.
        void Block(IContent block) => block.Grid("auto 1fr", g =>
        {
            foreach (var (caption, value) in rows)
                g.Cell(c => c.Text(caption, size: size))
                 .Cell(c => c.Text(value, size: size));
        }, columnGap: Units.Mm(3));
    }

    /// <summary>
    /// A reference line (e.g. case/file, date, reference number for the responder) in its zone: columns
    /// at the standard's tab stops, each a caption above its value, on the first page.
    /// </summary>
    /// <param name="standard">Supplies the reference line zone and its tab stops.</param>
    /// <param name="columns">One cell per tab stop, in stop order; at most as many cells as stops.</param>
    public static IContent ReferenceLine(this IContent content, ILetterStandard standard,
        IReadOnlyList<(string Caption, string Value)> columns)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(standard);
        ArgumentNullException.ThrowIfNull(columns);
        var zone = standard.ReferenceLine
            ?? throw new ArgumentException(standard.Name + " has no reference line.", nameof(standard));
        var stops = ReferenceStops(standard, zone);
        // There may be fewer columns than stops, but never more.
        if (columns.Count > stops.Count)
            throw new ArgumentException($"{standard.Name} has {stops.Count} reference columns, not {columns.Count}.",
                nameof(columns));
        // Each track is the distance to the next stop, and the last track takes the rest. For
        // example, stops at 70 and 200 with a third at 330 give "130pt 130pt 1fr".
        string tracks = string.Join(" ", stops.Select((stop, i) => i == stops.Count - 1
            ? "1fr"
            : FormattableString.Invariant($"{stops[i + 1] - stop}pt")));
        // The flow that follows keeps clear of the reference line and a blank line below it.
        double zoneHeight = Math.Max(0, zone.Bottom + BlankLine - standard.FirstPageBodyTop);
        return OnFirstPage(content, "The reference line of " + standard.Name, l => l
            .Place(zone, p => p.Grid(tracks, g =>
            {
                // Stops without a column get empty cells, so each column stays under its own stop.
                for (int i = 0; i < stops.Count; i++)
                    if (i < columns.Count)
                    {
                        var (caption, value) = columns[i];
                        g.Cell(c => c.Text(caption, size: 6).Text(value));
                    }
                    else
                        g.Empty();
            })))
            .Canvas(zoneHeight, static (_, _) => { }).Artifact();
    }

    /// <summary>
    /// The subject line of a letter: bold, followed by two blank lines.
    /// </summary>
    public static IContent Subject(this IContent content, string subject)
    {
        ArgumentNullException.ThrowIfNull(content);
        // This leaves two blank lines, 24 pt, after the subject.
        return content.Text(subject, bold: true, spaceAfter: 2 * BlankLine);
    }

    /// <summary>
    /// The salutation that opens a letter's body, followed by a blank line.
    /// </summary>
    public static IContent Salutation(this IContent content, string salutation)
    {
        ArgumentNullException.ThrowIfNull(content);
        return content.Text(salutation, spaceAfter: BlankLine);
    }

    /// <summary>
    /// The closing of a letter — <paramref name="close"/> and, after
    /// <paramref name="signatureLines"/> blank lines for the signature, the typed <paramref name="name"/> —
    /// kept together, after a blank line.
    /// </summary>
    public static IContent Closing(this IContent content, string close, string? name = null, int signatureLines = 3)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(close);
        ArgumentOutOfRangeException.ThrowIfNegative(signatureLines);
        // The blank line before the closing lies outside KeepTogether, so only the close and the
        // name are kept together.
        return content.Space(BlankLine).KeepTogether(k =>
        {
            k.Text(close);
            if (name != null)
                k.Text(name, spaceBefore: signatureLines * BlankLine);
        });
    }

    /// <summary>
    /// The largest font size of 0.5 pt steps within [<paramref name="minimum"/>,
    /// <paramref name="size"/>] at which <paramref name="lines"/> fit the zone both vertically and
    /// with its widest line; the minimum itself is tried last.
    /// </summary>
    /// <remarks>
    /// Height and width are both constraints: a line wider than its zone runs out of the window the
    /// way a line taller than its zone runs into the text flow.
    /// </remarks>
    static double Fit(List<string> lines, LetterZone zone, double size, double minimum,
        double lineHeight, string what, ILetterStandard standard, AddressFont? font)
    {
        // Unchecked size arguments would make the count below wrap or spin forever.
        if (!double.IsFinite(size) || size <= 0 || size > MaxFontSize || !double.IsFinite(minimum) || minimum <= 0 || minimum > size)
            throw new ArgumentOutOfRangeException(nameof(size), size, string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Type sizes must be positive and at most {MaxFontSize} pt, with the minimum no larger than the size."));
        if (!double.IsFinite(lineHeight) || lineHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(lineHeight), lineHeight,
                "The line height must be a positive multiple of the type size.");
        // With no font, nothing is measured; the starting size is returned unchanged.
        if (font == null)
            return size;
        // floor((size - minimum) / 0.5 + tolerance) candidates below the size, then the minimum itself,
        // so a size that is not a 0.5 pt step still ends at its own value before the minimum.
        int steps = (int)Math.Floor((size - minimum) / FitStep + 1e-09);
        for (int i = 0; i <= steps; i++)
        {
            double candidate = size - i * FitStep;
            if (Fits(lines, zone, candidate, lineHeight, font))
                return candidate;
        }
        // The minimum is tried separately only when the last step stopped above it, so the same
        // size is never measured twice.
        if (size - steps * FitStep > minimum + 1e-09 && Fits(lines, zone, minimum, lineHeight, font))
            return minimum;
        // The widest line is measured at the minimum only for the message.
        double widest = lines.Max(l => font.Width(l, minimum));
        throw new LayoutOverflowException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{what} does not fit the {zone.Name} of {standard.Name} ({zone.WidthMm:0.#} × {zone.HeightMm:0.#} mm), " +
            $"even at {minimum:0.#} pt: {lines.Count} lines need {lines.Count * minimum * lineHeight:0.#} pt " +
            $"of {zone.Height:0.#} pt, the widest is {widest:0.#} pt of {zone.Width:0.#} pt. Shorten it or " +
            $"allow a smaller type size."), standard.Id + ":" + zone.Name);
    }

    static bool Fits(List<string> lines, LetterZone zone, double size, double lineHeight, AddressFont font)
    {
        // A small slack lets a block that exactly fills the zone's height still fit despite
        // rounding.
        if (lines.Count * size * lineHeight > zone.Height + 1e-6)
            return false;
        foreach (var line in lines)
            if (font.Width(line, size) > zone.Width - Tolerance)
                return false;
        return true;
    }

    /// <summary>
    /// A block of measured text on the engine's <see cref="ContentBuilder.AddMeasuredText"/>: the
    /// engine's own typesetter sets the lines of the block.
    /// </summary>
    static void MeasuredText(IContent content, AddressBlock block)
    {
        if (content is not ContentBuilder engine)
            throw new NotSupportedException("The address window is set by the layout engine; " + content.GetType().Name
                + " cannot set measured text.");
        // The lines were cleaned and hold no line breaks, so joining with '\n' gives the
        // typesetter one line per address line.
        engine.AddMeasuredText(string.Join('\n', block.Lines), FamilyOf(block.Font),
            block.FontSize, block.LineHeight, block.Underline,
            block.FontFamily == null ? null : FontFamilies.ParseList(block.FontFamily).Item2);
    }

    /// <summary>
    /// The family that <see cref="AddressWindowOptions.FontFamily"/> names, registered ones included
    /// (<see cref="FontFamilies.ParseList"/>), and the chain the engine measures it in;
    /// <see langword="null"/> for a standard face.
    /// </summary>
    static (FontFamily Family, string? Chain) Family(AddressWindowOptions options)
    {
        if (options.FontFamily == null)
            throw new ArgumentException("AddressWindowOptions.FontFamily is null; use Helvetica, Times, Courier or" +
                " a family added with d.Fonts(…).", nameof(options));
        try
        {
            return FontFamilies.ParseList(options.FontFamily);
        }
        catch (ArgumentException e)
        {
            throw new ArgumentException(e.Message, nameof(options), e);
        }
    }

    static FontFamily FamilyOf(PdfStandardFont face) =>
        ReferenceEquals(face, PdfStandardFont.TimesRoman) ? FontFamily.Times :
        ReferenceEquals(face, PdfStandardFont.Courier) ? FontFamily.Courier : FontFamily.Helvetica;

    /// <summary>
    /// Splits lines at line breaks, trims them and drops the blank ones.
    /// </summary>
    static List<string> Clean(IReadOnlyList<string>? lines)
    {
        List<string> result = [];
        if (lines == null)
            return result;
        foreach (var raw in lines)
            if (raw != null)
                foreach (var part in raw.Split('\n'))
                {
                    string line = part.Trim();
                    if (line.Length > 0)
                        result.Add(line);
                }
        return result;
    }

    /// <summary>
    /// The tab stops of a reference line: the standard's, plus one at the zone's left edge when those do
    /// not start there.
    /// </summary>
    static List<double> ReferenceStops(ILetterStandard standard, LetterZone zone)
    {
        // Stops are kept if they lie within the zone, with slack on the left and none on the
        // right, and they are sorted so the tracks come out positive.
        List<double> stops = standard.ReferenceLineColumns
            .Where(s => s >= zone.Left - Tolerance && s < zone.Right).OrderBy(s => s).ToList();
        // A first stop within Tolerance of the left edge counts as starting there, so no
        // near-duplicate stop is added.
        if (stops.Count == 0 || stops[0] > zone.Left + Tolerance)
            stops.Insert(0, zone.Left);
        return stops;
    }

    /// <summary>
    /// Every zone, envelope window and fold mark of a standard, with its own name as its label.
    /// </summary>
    static List<InspectedGuide> InspectedGuides(ILetterStandard standard)
    {
        List<InspectedGuide> guides = [];
        foreach (var zone in standard.Zones)
            guides.Add(new(InspectedGuideKind.Zone, zone.Name, new(zone.Left, zone.Top, zone.Width, zone.Height)));
        foreach (var envelope in standard.Envelopes)
            if (TryWindow(envelope, standard) is { } window)
                guides.Add(new(InspectedGuideKind.EnvelopeWindow, envelope.Name, new(window.Left, window.Top, window.Width, window.Height)));
        // A fold mark spans the page width with no height.
        foreach (var mark in standard.FoldMarks)
            guides.Add(new(InspectedGuideKind.Fold, mark.Name, new(0, mark.Top, standard.PageSize.Width, 0)));
        return guides;
    }

    static LetterZone? TryWindow(Envelope envelope, ILetterStandard standard)
    {
        try
        {
            return envelope.WindowOn(standard);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The width source of an address window's line fit: the standard faces through their Adobe
    /// metrics, or a registered family through the layout engine's registry (a <c>d.Fonts(…)</c> family).
    /// </summary>
    sealed class AddressFont
    {
        readonly PdfStandardFontMetrics? _metrics;
        readonly LayoutFonts? _fonts;
        readonly TextStyle? _style;
        readonly Dictionary<string, double> _widths = new(StringComparer.Ordinal);

        AddressFont(PdfStandardFont face, PdfStandardFontMetrics? metrics, LayoutFonts? fonts, TextStyle? style, string? chain)
        {
            Face = face;
            _metrics = metrics;
            _fonts = fonts;
            _style = style;
            Chain = chain;
        }

        /// <summary>The standard face of the fit.</summary>
        public PdfStandardFont Face { get; }

        /// <summary>The registered chain of the fit; <see langword="null"/> for a standard face.</summary>
        public string? Chain { get; }

        public static AddressFont Standard(PdfStandardFont face) => new(face, PdfStandardFontMetrics.For(face), null, null, null);

        /// <summary>
        /// A registered family, measured in the engine's style at <see cref="MaxFontSize"/>, with its
        /// chain spelt as a comma-separated list.
        /// </summary>
        public static AddressFont Registered(LayoutFonts fonts, FontFamily family, string chain)
        {
            // Measuring at MaxFontSize with line height 1 gives widths that scale linearly to any
            // size asked for.
            TextStyle style = StyleSheet.Initial with
            {
                Family = family, Size = MaxFontSize, LineHeight = 1, Align = Align.Left, Chain = chain, Fonts = fonts,
            };
            // Reading Embedded here resolves the faces before the first line is measured.
            _ = style.Embedded; // resolved once, so every line of the fit assigns from the same faces
            // The chain is rejoined with ", " after splitting on commas.
            return new(FontFamilies.Face(family, false, false), null, fonts, style,
                string.Join(", ", chain.Split(',')));
        }

        /// <summary>
        /// The advance of <paramref name="line"/> at <paramref name="size"/>: the AFM metrics for the
        /// standard faces, the typesetter's widths of <paramref name="line"/>'s runs for a registered family.
        /// </summary>
        public double Width(string line, double size)
        {
            if (_metrics != null)
                return _metrics.MeasureText(line, size);
            // Widths are cached per line, at MaxFontSize, so the fit's repeated sizes measure each
            // line only once.
            if (!_widths.TryGetValue(line, out double unit))
            {
                unit = 0;
                var styles = Styles(line);
                int start = 0;
                // Consecutive characters that share a style object form one run. A run ends where
                // the style changes or the line ends.
                for (int i = 1; i <= line.Length; i++)
                    if (i == line.Length || !ReferenceEquals(styles[i], styles[start]))
                    {
                        unit += Typesetter.Width(line[start..i], styles[start]);
                        start = i;
                    }
                _widths[line] = unit;
            }
            // The widths are measured at MaxFontSize; scale them to the size asked for.
            return unit * size / MaxFontSize;
        }

        /// <summary>
        /// Rejects, for the standard faces, a line with a character the face cannot show (it would
        /// print as '?'); for a registered family, with a character no font of the chain covers.
        /// Invisible characters are not checked, unpaired surrogates are.
        /// </summary>
        public void Check(IReadOnlyList<string> lines, string what, string parameter)
        {
            foreach (var line in lines)
            {
                // Per-character styles exist only for a registered family. A standard face is
                // checked against its own encoding instead.
                TextStyle[]? styles = _metrics == null ? Styles(line) : null;
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    bool pair = char.IsHighSurrogate(c) && i + 1 < line.Length && char.IsLowSurrogate(line[i + 1]);
                    int codePoint = pair ? char.ConvertToUtf32(c, line[i + 1]) : c;
                    // Only a lone invisible character is skipped. A surrogate, paired or not, is
                    // always checked.
                    if (UnicodeProperties.IsInvisible(codePoint) && !char.IsSurrogate(c))
                        continue;
                    bool shows = styles != null
                        ? (styles[i].Embedded is { } embedded ? embedded.Has(codePoint) : !char.IsSurrogate(c) && styles[i].Font.CanEncode(c))
                        : !char.IsSurrogate(c) && Face.CanEncode(c);
                    if (shows)
                    {
                        // The low half of a pair that shows is skipped with it.
                        if (pair)
                            i++;
                        continue;
                    }
                    // The message shows the whole pair, not just its high half.
                    string shown = pair ? line.Substring(i, 2) : c.ToString();
                    throw new ArgumentException(Chain != null
                        ? FormattableString.Invariant($"{what} has the character '{shown}' (U+{codePoint:X4}) in \"{line}\", which no font of '{Chain}', its fallbacks or the standard font {Face.BaseFont} has; it would not print in the envelope window. Add a font that has it to AddressWindowOptions.FontFamily or as a fallback (d.Fonts(f => f.Fallback(…))).")
                        : FormattableString.Invariant($"{what} has the character '{shown}' (U+{codePoint:X4}) in \"{line}\", which the standard font {Face.BaseFont} cannot show; it would print as '?' in the envelope window. The standard faces show Windows-1252 (Western European) characters only: add a font that has it with d.Fonts(f => f.Add(\"Noto Sans\", \"NotoSans-Regular.ttf\")) and set AddressWindowOptions.FontFamily to that family."),
                        parameter);
                }
            }
        }

        /// <summary>The engine's own font assignment for the line.</summary>
        TextStyle[] Styles(string line)
        {
            var styles = new TextStyle[line.Length];
            // Assign fills one style per character, starting at index 0, so styles[i] belongs to
            // line[i].
            _fonts!.Assign(line, _style!, styles, 0);
            return styles;
        }
    }
}
