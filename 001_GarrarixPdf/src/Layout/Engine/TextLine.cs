namespace Garrarix.Pdf.Layout.Engine;

using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

/// <summary>One styled text segment of a laid-out line. Immutable once placed.</summary>
internal sealed record TextRun(
    double X,
    string Text,
    PdfStandardFont Font,
    double Size,
    PdfColor Color,
    double WordSpacing,
    double Width,
    bool Underline,
    bool Strike)
{
    public double LetterSpacing { get; init; }

    public double Rise { get; init; }

    public bool StateColor { get; init; }

    public PdfColor? Highlight { get; init; }

    /// <summary>The width plus the inter-word spaces a renderer adds past it on justified lines.</summary>
    public double Advance => Width + Text.AsSpan().Count(' ') * WordSpacing;

    public EmbeddedFace? Embedded { get; init; }

    public bool SyntheticBold { get; init; }

    public bool SyntheticItalic { get; init; }

    public bool RightToLeft { get; init; }

    public string Features { get; init; } = "";

    /// <summary>
    /// The run's BCP 47 language (<c>"ar"</c>, <c>"zh-Hans"</c>, …): on an embedded face it is
    /// the script tag the shaper selects per-script features by.
    /// </summary>
    public string? Language { get; init; }

    public InlineTag? Inline { get; init; }

    public InlineObject? Object { get; init; }

    /// <summary>The run's ascent above the baseline, embedded face or standard font.</summary>
    public double Ascent => Embedded is { } face ? face.Ascent : PdfStandardFontMetrics.For(Font).Ascent;

    /// <summary>The run's descent below the baseline (a negative number), embedded or standard.</summary>
    public double Descent => Embedded is { } face ? face.Descent : PdfStandardFontMetrics.For(Font).Descent;

    /// <summary>The x-height (the <c>x</c> of lowercase text), embedded face or standard font.</summary>
    public double XHeight => Embedded is { } face ? face.XHeight : PdfStandardFontMetrics.For(Font).XHeight;
}

/// <summary>
/// <para>A line of styled text segments at a known page position. One <see cref="TextRun"/> is the
/// plain case; several carry mixed-face paragraphs, inline styled spans and letter-spaced display
/// text, drawn as a sequence of text-showing operators in one text object.</para>
/// </summary>
internal sealed class TextLine(double x, double baseline, IReadOnlyList<TextRun> runs, double width)
    : Drawn
{
    /// <summary>The left of the line's bounding box.</summary>
    public double X { get; } = x;

    /// <summary>Distance from the page top down to the text baseline.</summary>
    public double Baseline { get; } = baseline;

    /// <summary>The line's text segments, in reading order (one per style).</summary>
    public IReadOnlyList<TextRun> Runs { get; } = runs;

    /// <summary>The sum of segment widths (unjustified; renderers re-space words).</summary>
    public double Width { get; } = width;

    /// <summary>The line's text, segments concatenated in reading order.</summary>
    public string Text => Runs.Count == 1 ? Runs[0].Text : string.Concat(Runs.Select(r => r.Text));

    /// <summary>The first segment's base font.</summary>
    public PdfStandardFont Font => Runs.Count > 0 ? Runs[0].Font : PdfStandardFont.Helvetica;

    /// <summary>The largest segment size (the line's scale).</summary>
    public double Size => Runs.Count > 0 ? Runs.Max(r => r.Size) : 0;

    /// <summary>The first segment's word spacing; only single-run lines are ever
    /// justification-spaced.</summary>
    public double WordSpacing => Runs.Count > 0 ? Runs[0].WordSpacing : 0;

    /// <summary>The text an assistive technology should announce instead of the glyphs — for a
    /// substituted ligature the broken-out letters would otherwise be spelled out per letter.</summary>
    public string? ActualText { get; init; }

    /// <summary>
    /// Where each inline <see cref="LinkSpec"/> run sits in rendering coordinates (the text runs
    /// between <c>Link.Begin</c> and <c>End</c>); empty unless the line carries rich links. Kept
    /// here (not in a paint callback) and kept across placement, so a re-placed oversized line still
    /// gets its link area where it finally sits.
    /// </summary>
    public IReadOnlyList<LineArea>? Areas { get; init; }

    /// <summary>This line moved by <c>(dx, dy)</c> (the runs share the box's origin).</summary>
    public TextLine Offset(double dx, double dy) => new(X + dx, Baseline + dy, Runs, Width)
    {
        Tag = Tag,
        // A run is immutable, so the moved line reuses the same run instances rather than
        // rebuilding them with repositioned positions — the line records only the shift.
        ActualText = ActualText,
        Areas = Areas,
    };

    /// <inheritdoc />
    public override void Draw(RenderContext context)
    {
        // An empty line writes nothing, not even an ActualText span.
        if (Runs.Count == 0)
        {
            return;
        }
        PdfCanvas canvas = context.Canvas;
        if (ActualText is { } actual)
        {
            // The span wraps the whole line, and it is closed below only when it was opened here.
            canvas.BeginMarkedContent("Span", new PdfDictionary { [PdfName.Of("ActualText")] = new PdfString(actual) });
        }
        // Baseline is measured from the page top, and context.Y turns it into the canvas's upward
        // coordinate.
        DrawRuns(context, canvas, X, context.Y(Baseline), links: true);
        if (ActualText is not null)
        {
            canvas.EndMarkedContent();
        }
    }

    /// <summary>Stamps this line (its runs, decorations and highlights) at a top-left page point —
    /// the footer number, a watermark baked into a reusable template.</summary>
    public void DrawAt(RenderContext context, double x, double y) => DrawAt(context, context.Canvas, x, y);

    /// <summary>Stamps this line onto <paramref name="canvas"/> top-left at a page point — the footer
    /// number, a watermark baked into a reusable template.</summary>
    public void DrawAt(RenderContext context, PdfCanvas canvas, double x, double y)
    {
        if (Runs.Count > 0)
        {
            DrawRuns(context, canvas, x, y, links: false);
        }
    }

    /// <summary>Stamps a laid-out line at a top-left point — a footer number composed with
    /// <see cref="StyledRuns"/> and <see cref="RunLayout.Layout"/>.</summary>
    public static void DrawAt(RenderContext context, ComposedLine line, double x, double y) =>
        new TextLine(0, 0, line.Runs, line.Width).DrawAt(context, x, y);

    private void DrawRuns(RenderContext context, PdfCanvas canvas, double x, double y, bool links)
    {
        DrawHighlights(canvas, x, y);
        // The line's link areas, tracked only when links are drawn onto the page's own canvas.
        AreaOwners? areas = links && context.TracksElements &&
            Areas is { Count: > 0 } rich && ReferenceEquals(canvas, context.Canvas)
            ? new AreaOwners(this, context) : null;
        // Synthetic bold changes the rendering mode, stroke colour and line width, all of which
        // are graphics state. It is saved before BT and restored after ET, because q and Q are not
        // allowed inside a text object.
        bool tracked = HasSyntheticBold();
        if (tracked)
        {
            canvas.SaveState();
        }
        canvas.BeginText();
        // These track the word and character spacing currently in effect, so an operator is
        // written only when a run needs a different value.
        double applied = 0, letterApplied = 0;
        bool boldActive = false;
        for (int i = 0; i < Runs.Count; i++)
        {
            TextRun run = Runs[i];
            // Inline drawings are painted after the text object ends; see the second loop.
            if (run.Object is not null)
            {
                continue;
            }
            if (run.Embedded is { } face)
            {
                Fill(canvas, run).SetFont(context.Renderer.Font(face), run.Size);
                // Only a colour face needs its word spacing cleared. Any value left from an
                // earlier standard run is reset here.
                if (face.IsColor && applied != 0)
                {
                    canvas.SetWordSpacing(0);
                    applied = 0; // a colour face takes spaces through placement, not glyph advance
                }
                if (run.LetterSpacing != letterApplied)
                {
                    canvas.SetCharacterSpacing(run.LetterSpacing);
                    letterApplied = run.LetterSpacing;
                }
                if (run.SyntheticBold)
                {
                    // Stroke as wide as the renderers embolden fonts (~3% of the size), then drop
                    // back to plain fill for the following regular run.
                    canvas.SetTextRenderingMode(PdfTextRenderingMode.FillStroke);
                    // A state-handled colour leaves the stroke colour to the handler, as Fill does
                    // for the fill.
                    if (!run.StateColor)
                    {
                        canvas.SetStrokeColor(run.Color);
                    }
                    // This is one thirtieth of the size: a 12 pt run gets a 0.4 pt stroke.
                    canvas.SetLineWidth(run.Size * LayoutFonts.SyntheticBoldStroke);
                    boldActive = true;
                }
                else if (boldActive)
                {
                    canvas.SetTextRenderingMode(PdfTextRenderingMode.Fill);
                    boldActive = false;
                }
                DrawEmbedded(canvas, run, face, x + run.X, y + run.Rise, areas);
                continue;
            }
            // A standard run after a bold embedded run must fill only. Any mode still set when the
            // loop ends is undone by RestoreState.
            if (boldActive)
            {
                canvas.SetTextRenderingMode(PdfTextRenderingMode.Fill);
                boldActive = false;
            }
            Fill(canvas, run).SetFont(run.Font, run.Size);
            if (run.WordSpacing != applied)
            {
                canvas.SetWordSpacing(run.WordSpacing);
                applied = run.WordSpacing;
            }
            if (run.LetterSpacing != letterApplied)
            {
                canvas.SetCharacterSpacing(run.LetterSpacing);
                letterApplied = run.LetterSpacing;
            }
            canvas.SetTextMatrix(1, 0, 0, 1, x + run.X, y + run.Rise);
            if (areas is null)
            {
                canvas.ShowText(run.Text);
            }
            else
            {
                areas.ShowStandard(canvas, run);
            }
        }
        areas?.Reset();
        // Word and character spacing persist past ET, so they are put back to zero. Otherwise
        // later text on the canvas would inherit them.
        if (applied != 0)
        {
            canvas.SetWordSpacing(0);
        }
        if (letterApplied != 0)
        {
            canvas.SetCharacterSpacing(0);
        }
        canvas.EndText();
        if (tracked)
        {
            canvas.RestoreState();
        }
        // Inline drawings and decorations need their own graphics states; the text object must end
        // first (graphics-state operators are not allowed inside BT … ET).
        for (int i = 0; i < Runs.Count; i++)
        {
            TextRun run = Runs[i];
            areas?.MarkRun(run);
            if (run.Object is { } drawing)
            {
                DrawObjects(canvas, run, drawing, x + run.X, y + run.Rise + drawing.Shift);
            }
            if (run.Underline || run.Strike)
            {
                DrawLines(canvas, run, x, y);
            }
            if (links && run.Inline?.Link is { } anchor)
            {
                // The run's own line box (Baseline makes the line's, which a decoration can outgrow).
                double top = Baseline - (run.Ascent * run.Size / 1000d);
                double bottom = Baseline - (run.Descent * run.Size / 1000d);
                // Max keeps the height non-negative if the descent does not lie below the ascent.
                var box = new Rect(X + run.X, top, run.Advance, Math.Max(0, bottom - top));
                context.Renderer.AddLinkArea(anchor, run.Inline.Description, run.Inline.Key,
                    LinkAreas.Quad(context, box), Tag);
            }
        }
        areas?.Reset();
    }

    /// <summary>Draws a run's inline drawing once per character, each in its own graphics state,
    /// and rejects a drawing that leaves the canvas unbalanced.</summary>
    private static void DrawObjects(PdfCanvas canvas, TextRun run, InlineObject drawing, double x, double bottom)
    {
        for (int i = 0; i < run.Text.Length; i++)
        {
            // The depths are taken before this SaveState, so a balanced drawing must leave exactly
            // one level more.
            int depth = canvas.SavedStateDepth;
            int marked = canvas.MarkedContentDepth;
            // Each character of the run is one drawing cell, drawing.Width apart.
            canvas.SaveState().Translate(x + (i * drawing.Width), bottom);
            drawing.Draw(canvas, new Size(drawing.Width, drawing.Height));
            // A drawing must balance its own graphics state (let alone open a text object or a
            // path) — all shared by the run's other glyphs — so a straggler is a caller bug,
            // reported where it was made rather than as a stream the reader rejects.
            if (canvas.SavedStateDepth != depth + 1 || canvas.IsInTextObject || canvas.HasOpenPath ||
                canvas.MarkedContentDepth != marked)
            {
                throw new InvalidOperationException(
                    "A drawing inside a line of text (Rich.Inline) left the canvas unbalanced: every " +
                    "SaveState needs a RestoreState, and text objects, paths and marked content must be closed.");
            }
            canvas.RestoreState();
        }
    }

    /// <summary>Whether any run of this line carries an inline tag.</summary>
    public bool HasInline
    {
        get
        {
            for (int i = 0; i < Runs.Count; i++)
            {
                if (Runs[i].Inline is not null)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Whether a line's embedded runs need fill-and-stroke (any synthetic bold).</summary>
    private bool HasSyntheticBold()
    {
        for (int i = 0; i < Runs.Count; i++)
        {
            if (Runs[i].SyntheticBold)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Draws one embedded (TrueType) run. Ordinary runs are one shown string; justified
    /// runs get their word gaps as shaped advances, and a justified colour face places each word
    /// itself.</summary>
    private static void DrawEmbedded(PdfCanvas canvas, TextRun run, EmbeddedFace face, double x, double y,
        AreaOwners? areas)
    {
        // Only embedded runs take the synthetic skew; standard runs are always placed with an
        // unskewed matrix.
        double slant = run.SyntheticItalic ? LayoutFonts.SyntheticSlant : 0; // tan(12°): the synthetic italic skew
        if (run.WordSpacing == 0 || !run.Text.Contains(' ', StringComparison.Ordinal))
        {
            canvas.SetTextMatrix(1, 0, slant, 1, x, y);
            if (areas is not null && face.IsColor)
            {
                areas.ShowColor(canvas, run, face, run.Text, run.X);
            }
            else if (areas is not null)
            {
                areas.ShowShaped(canvas, run, face.Shape(run.Text, run.RightToLeft, run.Features, run.Language));
            }
            else
            {
                Show(canvas, run, face, run.Text);
            }
            return;
        }

        if (!face.IsColor)
        {
            canvas.SetTextMatrix(1, 0, slant, 1, x, y);
            // Scaled by the face's units (the shaper's advances), not run.Size.
            ShapedText spaced = Spaced(
                face.Shape(run.Text, run.RightToLeft, run.Features, run.Language),
                run.WordSpacing / run.Size * face.Font.UnitsPerEm);
            if (areas is not null)
            {
                areas.ShowShaped(canvas, run, spaced);
            }
            else
            {
                canvas.ShowShapedText(spaced);
            }
            return;
        }

        // Unshaped scale (no-op shapers included): EmbeddedFace.Advance is 1000-unit glyph
        // widths regardless of the face's real unit size.
        double gap = (face.Advance(' ') * run.Size / 1000) + run.LetterSpacing + run.WordSpacing;
        // Consecutive spaces split into empty words. An empty word draws nothing and has zero
        // width, but it still contributes its gap, so every space is kept.
        string[] runs = run.Text.Split(' ');
        // Right-to-left, the words are placed starting from the run's visual right edge (its
        // Advance width), walking leftward.
        double position = run.RightToLeft ? x + run.Advance : x;
        for (int i = 0; i < runs.Length; i++)
        {
            string word = runs[i];
            double scaled = word.Length == 0 ? 0
                : (face.Measure(word, run.RightToLeft, run.Features, run.Language) * run.Size / 1000) +
                  (run.LetterSpacing * face.Codes(word, run.RightToLeft, run.Features, run.Language));
            if (run.RightToLeft)
            {
                position -= scaled; // the word's reading-order start is its visual right
            }
            if (word.Length > 0)
            {
                canvas.SetTextMatrix(1, 0, slant, 1, position, y);
                if (areas is not null)
                {
                    areas.ShowColor(canvas, run, face, word, run.X + (position - x));
                }
                else
                {
                    Show(canvas, run, face, word);
                }
            }
            // No gap follows the last word, so the words fill exactly the run's Advance.
            double step = i < runs.Length - 1 ? gap : 0;
            position = run.RightToLeft ? position - step : position + scaled + step;
        }
    }

    /// <summary>Shows embedded text: a right-to-left colour run cluster by cluster in visual order,
    /// another colour run as one string, and any other face as shaped glyphs.</summary>
    private static void Show(PdfCanvas canvas, TextRun run, EmbeddedFace face, string text)
    {
        // A colour face is shown unshaped, so right-to-left text must be emitted one cluster at a
        // time in visual order.
        if (face.IsColor && run.RightToLeft)
        {
            foreach (string cluster in face.VisualClusters(text, run.Features, run.Language))
            {
                canvas.ShowText(cluster);
            }
            return;
        }
        if (face.IsColor)
        {
            canvas.ShowText(text);
            return;
        }
        canvas.ShowShapedText(face.Shape(text, run.RightToLeft, run.Features, run.Language));
    }

    /// <summary>
    /// Widens, on a copy of the shaped run, each advance at or after a cluster that IS a space by a
    /// cumulative <paramref name="extra"/> — the justification gaps as shaped advances, so the
    /// drawn width is exactly what Knuth-Plass measured. A space ligature puts several glyphs on
    /// one cluster; a bare space is shaped in context (skipped next to an already-spaced one) and
    /// can be split across two clusters by a mark, so widening keys on the glyph's own cluster,
    /// not on "the next different cluster".
    /// </summary>
    internal static ShapedText Spaced(ShapedText shaped, double extra)
    {
        string text = shaped.Text;
        ShapedGlyph[] glyphs = shaped.Glyphs.ToArray();
        double added = 0;
        int rounded = 0; // whole units already added that `added` carried over from
        for (int i = 0; i < glyphs.Length; i++)
        {
            ShapedGlyph glyph = glyphs[i];
            // A glyph is widened only if its cluster indexes a space in the text. A glyph sharing
            // the previous glyph's cluster is skipped, so a ligature of several glyphs on one
            // space is widened once. An out-of-range cluster is never widened.
            if (glyph.Cluster < 0 || glyph.Cluster >= text.Length || text[glyph.Cluster] != ' ' ||
                (i > 0 && glyphs[i - 1].Cluster == glyph.Cluster))
            {
                continue;
            }
            added += extra;
            // The shaping font's advances are integer units (OpenType advance widths, TrueType hmtx
            // glyphs); a fractional gap made the retained runs fail the PDF reader's integer-array
            // check while unaffected lines kept their draw-time rounding. Quantizing the CUMULATIVE
            // gap instead carries the discarded fraction into the next word rather than dropping it
            // — the difference compounds to a full em over the ~50 spaces a glossary line carries,
            // visibly overhanging the right margin. Knuth-Plass measures the quantized line (the
            // run records these advances), so justification still lands exactly on the margin.
            int step = (int)Math.Round(added - rounded, MidpointRounding.AwayFromZero);
            // With extra = 0.4, the cumulative gap runs 0.4, 0.8, 1.2, 1.6 and the steps come out
            // 0, 1, 0, 1. That is 2 units over four spaces, never more than half a unit off the
            // exact total.
            rounded += step;
            glyphs[i] = glyph with { XAdvance = glyph.XAdvance + step };
        }
        return new ShapedText(shaped.Font, text, glyphs) { Diagnostics = shaped.Diagnostics };
    }

    private void DrawHighlights(PdfCanvas canvas, double x, double y)
    {
        bool any = false;
        for (int i = 0; i < Runs.Count; i++)
        {
            TextRun run = Runs[i];
            // Zero-width runs are skipped. The state is saved only when the first highlight is
            // found, so a line without highlights writes no q/Q pair.
            if (run.Highlight is not { } color || run.Advance <= 0)
            {
                continue;
            }
            if (!any)
            {
                canvas.SaveState();
                any = true;
            }
            // Here y is the baseline in page coordinates, which increase upward. Descent is
            // negative, so the box starts below the baseline. For example, with ascent 718 and
            // descent -207 at 10 pt, the box starts 2.07 below and is 9.25 high.
            double bottom = y + run.Rise + (run.Descent * run.Size / 1000);
            double height = (run.Ascent - run.Descent) * run.Size / 1000;
            canvas.SetFillColor(color).Rectangle(x + run.X, bottom, run.Advance, height).Fill();
        }
        if (any)
        {
            canvas.RestoreState();
        }
    }

    /// <summary>Sets the run's fill color, unless a PDF/X state handler already set the color space.</summary>
    private static PdfCanvas Fill(PdfCanvas canvas, TextRun run) =>
        run.StateColor ? canvas : canvas.SetFillColor(run.Color);

    /// <summary>Draws a run's underline and/or strikethrough in its own color.</summary>
    private static void DrawLines(PdfCanvas canvas, TextRun run, double x, double y)
    {
        // A 12 pt run gets 0.6 pt lines.
        double weight = run.Size / 20;
        // The colour is set inside the saved state, so the text's fill colour is unchanged
        // afterwards. Both rectangles are filled by the single Fill.
        Fill(canvas.SaveState(), run);
        if (run.Underline)
        {
            // The underline's top edge sits 0.12 of the size below the baseline, and it extends
            // one weight further down.
            canvas.Rectangle(x + run.X, y - (run.Size * 0.12) - weight, run.Advance, weight);
        }
        if (run.Strike)
        {
            // The strike is centred at half the x-height: XHeight * Size / 1000 / 2 points above
            // the baseline.
            canvas.Rectangle(x + run.X, y + (run.XHeight * run.Size / 2000) - (weight / 2), run.Advance, weight);
        }
        canvas.Fill().RestoreState();
    }
}
