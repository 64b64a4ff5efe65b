using System.Globalization;
using System.Text;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// Draws and installs <c>/AP</c> normal appearances and reports fonts that cannot show the
/// text (ISO 32000-2 §12.7.3, §12.7.4, §12.7.5).
/// </summary>
internal static class AppearanceGenerator
{
    private const double Padding = 2; // §12.7.6.1 Table 222: 2 points each way

    /// <summary>The size multiline and list text is drawn at when /DA gives none (§12.7.3.3).</summary>
    private const double AutoSizeMultiline = 12;

    /// <summary>The smallest auto size a field is ever drawn at.</summary>
    private const double MinimumAutoSize = 4;

    /// <summary>
    /// The most cells a comb may lay out. A /MaxLen of 2147483647 is legal, and one cell per
    /// glyph of it would demand that much memory and that many glyphs of content.
    /// </summary>
    internal const int MaxCombCells = 1000;

    // Comb dividers are drawn only when a cell is at least this wide.
    private const double MinimumCombDividerCell = 1;

    /// <summary>Highlight fill for selected list-box items.</summary>
    private static readonly double[] Highlight = [0.6, 0.75, 0.85];

    /// <summary>
    /// Fails unless every widget of <paramref name="field"/> can show <paramref name="text"/>
    /// (§12.7.5.1): a missing glyph is drawn .notdef, which can read as different text.
    /// </summary>
    public static void CheckText(PdfFormField field, string text)
    {
        // DefaultIfEmpty makes a field with no widgets still get checked once, with a null widget,
        // so FontFor reads the field's own /DA and /DR instead.
        foreach (PdfFormWidget widget in field.Widgets.DefaultIfEmpty())
        {
            if (FontFor(field, widget, text).Font.FirstMissing(text.AsSpan()) is { } missing)
            {
                // PdfForm keeps the font it writes; offering AppearanceFont when it is already
                // the one refusing the text, or offering the same font twice, says nothing.
                int glyph = field.Form.CurrentAppearanceFont?.FirstMissing(text.AsSpan()) ?? missing;
                string source = field.Form.AppearanceFont is null
                    ? "its font nor Helvetica"
                    : "its font, PdfForm.AppearanceFont nor Helvetica";
                // char.ConvertFromUtf32 throws for a lone surrogate code point (U+D800 to U+DFFF),
                // so such a glyph is shown as "?" while the message still gives its number.
                string shown = glyph is >= 0xD800 and <= 0xDFFF ? "?" : char.ConvertFromUtf32(glyph);
                throw new ArgumentException(
                    string.Create(CultureInfo.InvariantCulture,
                        $"The field \"{field.FullName}\" cannot show U+{glyph:X4} '{shown}': " +
                        $"neither {source} has the character."),
                    nameof(text));
            }
        }
    }

    /// <summary>
    /// Gives one widget its <c>/AP</c> appearances: the normal one, and for a push button the
    /// down one too.
    /// </summary>
    public static void Generate(PdfFormField field, PdfFormWidget widget)
    {
        var rectangle = widget.Rectangle;
        if (rectangle.Width <= 0 || rectangle.Height <= 0)
            return; // Zero-sized is legal, and then there is nothing to draw

        switch (field)
        {
            case PdfTextField text:
                WriteNormal(widget, TextAppearance(text, widget));
                break;

            case PdfChoiceField choice:
                WriteNormal(widget, ChoiceAppearance(choice, widget));
                break;

            case PdfCheckBoxField or PdfRadioButtonField:
                ButtonAppearances(field, widget);
                break;

            case PdfPushButtonField:
                PushButtonAppearances(field, widget);
                break;
        }
    }

    // --- Appearance content ---

    /// <summary>
    /// Resolves the font for <paramref name="text"/>: the field's own first, then the form's
    /// preference, then Helvetica. The widget's /DA and /DR are read, else the field's, and
    /// the form's /DR after them.
    /// </summary>
    private static (DefaultAppearance Da, IFieldFont Font) FontFor(
        PdfFormField field, PdfFormWidget? widget, string text)
    {
        // The widget's dictionary is read first; without a /DA in it, the form's default
        // appearance string is used.
        PdfDictionary source = widget?.Dictionary ?? field.Dictionary;
        var da = DefaultAppearance.Parse(
            FormCos.Text(FormCos.Inherited(source, FormNames.DA)) ?? field.Form.DefaultAppearanceString);

        var acroFormResources = field.Form.EnsureDefaultResources();
        var composites = field.Form.CompositeFonts;
        IFieldFont? font =
            FieldFont.Resolve(source.GetDictionary(FormNames.DR), da.FontName, composites, field.Form.Document)
            ?? FieldFont.Resolve(acroFormResources, da.FontName, composites, field.Form.Document);

        // The field's own font is kept only when it covers every character. Otherwise the form's
        // preferred font is tried before Helvetica.
        if (font is not null && font.FirstMissing(text.AsSpan()) is null)
            return (da, font);

        // A font that covers the text avoids a fallback. For a script such as Cyrillic or Greek,
        // WinAnsi Helvetica would otherwise reject text that is perfectly legible.
        if (text.Length > 0 && field.Form.CurrentAppearanceFont is { } current
            && current.FirstMissing(text.AsSpan()) is null)
            return (da, current);

        // Helvetica is returned even when it lacks some characters; CheckText reports that case.
        return (da, FieldFont.Standard(
            field.Form.Document, acroFormResources, PdfStandardFont.Helvetica, "Helv"));
    }

    /// <summary>
    /// The widget's rectangle turned to its /R rotation, and the style dictionaries read
    /// off it (ISO 32000-2 §12.5.8).
    /// </summary>
    private static Box Layout(PdfFormWidget widget)
    {
        var rectangle = widget.Rectangle;
        int rotation = widget.Rotation;
        // At /R 90 or 270 the sides swap, and the /Matrix chosen below turns the drawing back. A
        // 100 by 20 widget at /R 90 is laid out as 20 wide and 100 high.
        var (width, height) = rotation is 90 or 270
            ? (rectangle.Height, rectangle.Width)
            : (rectangle.Width, rectangle.Height);

        // The style dictionaries are read off the widget itself.
        var mk = widget.Dictionary.GetDictionary(FormNames.MK);
        var bs = widget.Dictionary.GetDictionary(FormNames.BS);

        var borderColor = FormCos.Color(mk?.Get(FormNames.BC));
        var background = FormCos.Color(mk?.Get(FormNames.BG));

        // §12.5.4 border width: BS /W, else the legacy /Border array's third element. Without
        // either, a border is drawn only when a border color is specified (§12.2) - so with BC
        // present it is 1, without BC, 0.
        double borderWidth;
        if (bs is not null)
        {
            borderWidth = FormCos.Number(bs.Get(FormNames.W), 1);
        }
        else if (widget.Dictionary.GetArray(FormNames.Border) is { Count: >= 3 } border)
        {
            borderWidth = FormCos.Number(border[2], 1);
        }
        else
        {
            borderWidth = borderColor is null ? 0 : 1;
        }
        // The border is clamped to half the shorter side so the inner rectangles never get a
        // negative size: a /W of 5 on a 10 by 4 box becomes 2.
        borderWidth = Math.Clamp(borderWidth, 0, Math.Min(width, height) / 2);

        string style = bs?.GetName(FormNames.S)?.ToString() ?? "S";
        // Any /R other than 90, 180 or 270 is drawn unrotated.
        PdfMatrix matrix = rotation switch
        {
            90 => new PdfMatrix(0, 1, -1, 0, 0, 0),
            180 => new PdfMatrix(-1, 0, 0, -1, 0, 0),
            270 => new PdfMatrix(0, -1, 1, 0, 0, 0),
            _ => PdfMatrix.Identity
        };

        return new Box(width, height, borderWidth, style, borderColor, background, matrix);
    }

    /// <summary>
    /// The background and border of a field (§12.5.4).
    /// </summary>
    private static void DrawFrame(ContentWriter content, Box box, bool round = false)
    {
        double width = box.Width;
        double height = box.Height;

        // The background is filled first, so the border paints over it.
        if (box.Background is { Length: > 0 } background)
        {
            content.FillColor(background);
            if (round)
                Circle(content, width / 2, height / 2, Math.Min(width, height) / 2);
            else
                content.Op("re", 0, 0, width, height);
            content.Op("f");
        }

        if (box.BorderColor is not { Length: > 0 } border || box.BorderWidth <= 0)
            return;

        double thickness = box.BorderWidth;

        // Beveled, inset: a light and a dark edge framing the background (§12.5.4). A round
        // field keeps the single stroked ring: the band geometry of rectangles does not apply.
        if (box.Style is "B" or "I" && !round)
        {
            // The light band runs along the left and top edges: white for beveled, mid grey for
            // inset.
            content.FillColor(box.Style == "B" ? [1] : [0.5]);
            content
                .Op("m", thickness, thickness) // Bottom-left outer corner
                .Op("l", thickness, height - thickness)
                .Op("l", width - thickness, height - thickness)
                .Op("l", width - 2 * thickness, height - 2 * thickness)
                .Op("l", 2 * thickness, height - 2 * thickness)
                .Op("l", 2 * thickness, 2 * thickness)
                .Op("h").Op("f");
            // The dark band runs along the bottom and right: beveled uses the background at three
            // quarters, or 0.75 grey without one, and inset always uses 0.75 grey.
            content.FillColor(box.Style == "B" ? box.Background is { Length: > 0 } bg ? Darker(bg) : [0.75] : [0.75]);
            content
                .Op("m", width - thickness, height - thickness) // Top-right outer corner
                .Op("l", width - thickness, thickness)
                .Op("l", thickness, thickness)
                .Op("l", 2 * thickness, 2 * thickness)
                .Op("l", width - 2 * thickness, 2 * thickness)
                .Op("l", width - 2 * thickness, height - 2 * thickness)
                .Op("h").Op("f");
        }

        content.StrokeColor(border).Op("w", thickness);
        if (box.Style == "D")
            content.Raw("[3] 0 d\n"); // Dashed: 3 on, 3 off

        if (box.Style == "U" && !round)
        {
            // An underline is an open path, not a stroked rectangle
            content
                .Op("m", 0, thickness / 2)
                .Op("l", width, thickness / 2)
                .Op("S");
        }
        else if (round)
        {
            // Centered in the thickness band like the other styles (§12.5.4)
            Circle(content, width / 2, height / 2, (Math.Min(width, height) - thickness) / 2);
            content.Op("S");
        }
        else
        {
            // A stroke is centered on its path, so the rectangle is inset by half the thickness to
            // keep the line wholly inside the box.
            content.Op("re", thickness / 2, thickness / 2, width - thickness, height - thickness).Op("S");
        }
    }

    /// <summary>A color at three quarters of its brightness, for beveled fills.</summary>
    private static double[] Darker(double[] color) => [.. color.Select(c => c * 0.75)];

    /// <summary>A closed circle as four cubic segments, the bezier standard.</summary>
    private static void Circle(ContentWriter content, double cx, double cy, double r)
    {
        // For example, r = 10 gives control points about 5.52 from the axis ends.
        double k = r * 0.5522847498307936; // 4/3 * tan(90 / 4)
        content
            .Op("m", cx + r, cy)
            .Op("c", cx + r, cy + k, cx + k, cy + r, cx, cy + r)
            .Op("c", cx - k, cy + r, cx - r, cy + k, cx - r, cy)
            .Op("c", cx - r, cy - k, cx - k, cy - r, cx, cy - r)
            .Op("c", cx + k, cy - r, cx + r, cy - k, cx + r, cy)
            .Op("h");
    }

    private static Appearance TextAppearance(PdfTextField field, PdfFormWidget widget)
    {
        // A field with no value draws only its frame and the empty clip.
        string actual = field.Value ?? string.Empty;
        FormattedText display = field.Show(actual);
        string text = display.Text;

        var box = Layout(widget);
        var (da, font) = FontFor(field, widget, text);

        // Only the color of /DA changes when the formatted value asks for red; the font and size
        // stay.
        if (display.Red)
            da = da with { Color = [1, 0, 0] };

        ContentWriter content = new();
        DrawFrame(content, box);

        // A beveled or inset border takes two thicknesses: the stroke, and inside it the light and
        // dark bands.
        double inset = box.Style is "B" or "I" ? 2 * box.BorderWidth : box.BorderWidth;

        // Clip the text to the field, so an overlong value cannot write over the surroundings
        content.Raw("/Tx BMC\nq\n")
            .Op("re", inset, inset, box.Width - 2 * inset, box.Height - 2 * inset)
            .Raw("W\nn\n");

        if (text.Length > 0)
        {
            var alignment = field.Alignment;

            // A comb field whose text has more code points than /MaxLen falls back to the
            // multiline or single-line layout.
            if (field.IsComb && FitsComb(text, field.MaxLength!.Value))
                CombText(content, box, font, da, text, field.MaxLength.Value);
            else if (field.IsMultiline)
                MultilineText(content, box, inset, font, da, text, alignment);
            else
                SingleLineText(content, box, inset, font, da, text, alignment);
        }

        content.Raw("Q\nEMC\n");
        return new Appearance(box, content, font);
    }

    private static Appearance ChoiceAppearance(PdfChoiceField field, PdfFormWidget widget)
    {
        var options = field.Options;
        var selected = field.GetValues();
        var box = Layout(widget);

        // A combo box shows its single value. A list box shows its rows and highlights the
        // selected ones, which can be several (§12.7.5.4).
        string display = field.Kind == PdfFieldKind.ComboBox
            ? selected.Count > 0 ? PdfChoiceField.DisplayOf(options, selected[0]) : string.Empty
            : string.Join(string.Empty, options.Select(o => o.DisplayText));

        var (da, font) = FontFor(field, widget, display);

        ContentWriter content = new();
        DrawFrame(content, box);

        double inset = box.Style is "B" or "I" ? 2 * box.BorderWidth : box.BorderWidth;
        content.Raw("/Tx BMC\nq\n")
            .Op("re", inset, inset, box.Width - 2 * inset, box.Height - 2 * inset)
            .Raw("W\nn\n");

        // §12.7.5.1 Table 226: /Q left-justifies by default. /Q is inheritable and the field's
        // own value wins over the form's, which `AlignmentOf` resolves.
        PdfTextAlignment alignment = field.Form.AlignmentOf(field.Dictionary);

        if (field.Kind == PdfFieldKind.ComboBox)
        {
            if (display.Length > 0)
                SingleLineText(content, box, inset, font, da, display, alignment);
        }
        else
        {
            ListBoxText(content, box, inset, font, da, field, options, selected, alignment);
        }

        content.Raw("Q\nEMC\n");
        return new Appearance(box, content, font);
    }

    /// <summary>
    /// A Tf size of 0, or no /DA size at all, means "as large as fits" (§12.7.3.3).
    /// </summary>
    private static void SingleLineText(
        ContentWriter content, Box box, double inset, IFieldFont font, DefaultAppearance da,
        string text, PdfTextAlignment alignment)
    {
        // §12.7.3.3: a single-line field drops any line break, and a control character is never
        // drawn - a CR-LF shows as one space.
        text = text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');

        // Right-to-left runs are shown in visual order
        FieldBidi bidi = FieldBidi.Resolve(text);

        // The width left for text, after the inset and the padding on both sides.
        double available = box.Width - 2 * (inset + Padding);

        // This is the font's height per point of size. An ascent of 718 and a descent of -207 give
        // 0.925.
        double height = (font.Ascent - font.Descent) / 1000; // Ascent to descent, per point of size
        double size = da.FontSize;
        if (size <= 0)
        {
            // Fit the height, then shrink to the width
            size = (box.Height - 2 * inset - Padding) / height;
            // Measuring at size 1 gives the width per point, so available / width is the size at
            // which the line just fills the field.
            double width = MeasureLine(font, bidi, text, 0, text.Length, 1);
            if (width > 0 && available > 0)
                size = Math.Min(size, available / width);
            // The floor of 4 points can let the text overflow; the clip set by the caller hides
            // the excess.
            size = Math.Max(size, MinimumAutoSize);
        }

        double x = Align(alignment, box.Width, inset, MeasureLine(font, bidi, text, 0, text.Length, size));

        // Vertically centered
        double baseline = (box.Height - height * size) / 2 - font.Descent / 1000 * size;

        content.Raw("BT\n").Name(font.Name).Op("Tf", size).FillColor(da.Color)
            .Op("Tm", 1, 0, 0, 1, x, baseline);
        ShowLine(content, font, bidi, text, 0, text.Length);
        content.Raw("ET\n");
    }

    /// <summary>
    /// Text wrapped to the field's width, each paragraph starting a new line. With no /DA size
    /// the text starts at <see cref="AutoSizeMultiline"/> and shrinks by half points until its
    /// lines fit the height (§12.7.3.3).
    /// </summary>
    private static void MultilineText(
        ContentWriter content, Box box, double inset, IFieldFont font, DefaultAppearance da,
        string text, PdfTextAlignment alignment)
    {
        double available = box.Width - 2 * (inset + Padding);
        double availableHeight = box.Height - 2 * (inset + Padding);
        double height = (font.Ascent - font.Descent) / 1000;
        double size = da.FontSize;
        string[] paragraphs = Paragraphs(text);

        List<Line> lines;
        if (size <= 0)
        {
            size = AutoSizeMultiline;
            lines = WrapLines(paragraphs, font, size, available);
            // Each smaller size is rewrapped, because lines break differently. From 12 down to the
            // floor of 4 takes at most 16 steps, and the text may still overflow at 4.
            while (size > MinimumAutoSize && lines.Count * height * size > availableHeight)
            {
                size = Math.Max(MinimumAutoSize, size - 0.5);
                lines = WrapLines(paragraphs, font, size, available);
            }
        }
        else
        {
            lines = WrapLines(paragraphs, font, size, available);
        }

        // Each paragraph resolves its own direction
        FieldBidi[] bidi = paragraphs.Select(p => FieldBidi.Resolve(p)).ToArray();

        double leading = height * size;
        // The first baseline lies one ascent below the top inset and padding, and each further
        // line is one font height lower.
        double y = box.Height - inset - Padding - font.Ascent / 1000 * size;

        content.Raw("BT\n").Name(font.Name).Op("Tf", size).FillColor(da.Color);
        foreach (var line in lines)
        {
            // Lines keep their paragraph index so each wrapped line uses its paragraph's bidi
            // resolution, not one of its own.
            string paragraph = paragraphs[line.Paragraph];
            double x = Align(alignment, box.Width, inset,
                MeasureLine(font, bidi[line.Paragraph], paragraph, line.Start, line.Length, size));
            content.Op("Tm", 1, 0, 0, 1, x, y);
            ShowLine(content, font, bidi[line.Paragraph], paragraph, line.Start, line.Length);
            y -= leading;
        }
        content.Raw("ET\n");
    }

    /// <summary>
    /// Whether the text has no more code points than the comb has <paramref name="cells"/>
    /// (ISO 32000-2 §12.7.3.3 and §12.7.5.3): one more and it is laid out as a normal text field.
    /// </summary>
    internal static bool FitsComb(string text, int cells)
    {
        // A /MaxLen of 0 or less is treated as one cell and one above MaxCombCells is capped, the
        // same clamp CombText applies.
        cells = Math.Clamp(cells, 1, MaxCombCells);

        int count = 0;
        for (int i = 0; i < text.Length;)
        {
            // The check comes before counting, so an empty text fits. The loop also stops at the
            // first code point too many without walking the rest: "abc" with 2 cells returns false
            // at 'c'.
            if (count == cells)
                return false;
            // A surrogate pair counts as one code point and fills one cell.
            i += FormCos.CodePointLength(text.AsSpan(), i);
            count++;
        }
        return true;
    }

    /// <summary>
    /// Each character in the center of its own cell, rather than the run centered as a whole
    /// (ISO 32000-2 §12.7.3.3).
    /// </summary>
    private static void CombText(
        ContentWriter content, Box box, IFieldFont font, DefaultAppearance da, string text, int cells)
    {
        cells = Math.Clamp(cells, 1, MaxCombCells);
        // For example, a 100-point wide comb of 10 cells gives 10-point cells.
        double cell = box.Width / cells;
        double height = (font.Ascent - font.Descent) / 1000;

        // With no /DA size, fit the height, but no larger than a cell's width allows
        double size = da.FontSize;
        if (size <= 0)
            size = Math.Max(4, Math.Min((box.Height - 2 * box.BorderWidth - 2) / height, cell * 1.2));

        // The dividers separating cells (§12.7.6.1), withheld when a cell would be narrower than
        // a point
        if (box.BorderColor is { Length: > 0 } borderColor && box.BorderWidth > 0 && cell >= MinimumCombDividerCell)
        {
            // Dividers run the full height and are drawn before BT, because path operators are not
            // allowed inside a text object.
            content.StrokeColor(borderColor).Op("w", box.BorderWidth);
            for (int i = 1; i < cells; ++i)
            {
                content.Op("m", i * cell, 0).Op("l", i * cell, box.Height);
            }
            content.Op("S");
        }

        double baseline = (box.Height - height * size) / 2 - font.Descent / 1000 * size;
        content.Raw("BT\n").Name(font.Name).Op("Tf", size).FillColor(da.Color);

        var bidi = FieldBidi.Resolve(text);
        if (!bidi.Reorders)
        {
            // Each code point is centered in its own cell
            for (int i = 0, cellIndex = 0; i < text.Length && cellIndex < cells; ++cellIndex)
            {
                var one = text.AsSpan(i, FormCos.CodePointLength(text.AsSpan(), i));
                i += one.Length;
                // Each glyph is centered in its cell: with 10-point cells and a 6-point glyph, the
                // third glyph starts at 20 + 2 = 22.
                double x = cellIndex * cell + (cell - font.Measure(one, size)) / 2;
                content.Op("Tm", 1, 0, 0, 1, x, baseline);
                font.WriteText(content, one);
                content.Raw(" Tj\n");
            }
        }
        else
        {
            // The text in visual order, one code point per cell. Right-to-left text is laid into
            // the last cells, the mirror of left to right.
            var glyphs = CombCells(text, bidi);
            // Right-to-left text is laid into the last cells: 4 glyphs in 10 cells start at cell
            // 6. Text with more glyphs than cells starts at cell 0.
            int shift = bidi.RightToLeft ? Math.Max(0, cells - glyphs.Count) : 0;
            // Glyphs beyond the last cell are not drawn.
            for (int k = 0; k < glyphs.Count && shift + k < cells; ++k)
            {
                var (glyph, rightToLeft) = glyphs[k];
                double x = (shift + k) * cell + (cell - MeasureRun(font, glyph, rightToLeft, size)) / 2;
                content.Op("Tm", 1, 0, 0, 1, x, baseline);
                WriteRun(content, font, glyph, rightToLeft);
            }
        }
        content.Raw("ET\n");
    }

    /// <summary>The text in cell order, split into code points: one (glyph, right to left) per cell.</summary>
    private static List<(string Glyph, bool RightToLeft)> CombCells(string text, FieldBidi bidi)
    {
        var cells = new List<(string, bool)>();
        foreach (var (start, length, rightToLeft) in bidi.Runs(text, 0, text.Length))
        {
            // A left-to-right run keeps its order; a right-to-left run is reversed
            var chars = new List<string>();
            for (int i = start; i < start + length; i += FormCos.CodePointLength(text.AsSpan(), i))
                chars.Add(text.Substring(i, FormCos.CodePointLength(text.AsSpan(), i)));
            if (rightToLeft)
                chars.Reverse();

            cells.AddRange(chars.Select(glyph => (glyph, rightToLeft)));
        }
        return cells;
    }

    /// <summary>One row per option, the first at /TI, the selected ones shaded (§12.7.5.4).</summary>
    private static void ListBoxText(
        ContentWriter content, Box box, double inset, IFieldFont font, DefaultAppearance da,
        PdfChoiceField field, IReadOnlyList<PdfChoiceOption> options, IReadOnlyList<string> selected,
        PdfTextAlignment alignment)
    {
        double size = da.FontSize > 0 ? da.FontSize : AutoSizeMultiline;
        double rowHeight = (font.Ascent - font.Descent) / 1000 * size;
        // /TI is clamped to a valid option index; with no options it is 0 and no rows are drawn.
        int top = Math.Clamp(field.Dictionary.GetInt(FormNames.TI, 0), 0, Math.Max(0, options.Count - 1));

        // Highlights are drawn in a pass before the text, since fills cannot be drawn inside BT
        // and ET, and the text must lie over them.
        double y = box.Height - inset;
        // Rows stop once a row's top reaches the inset, so the last one drawn may be cut by the
        // clip.
        for (int i = top; i < options.Count && y > inset; i++)
        {
            // Selection matches the export value, compared ordinally.
            if (selected.Contains(options[i].ExportValue, StringComparer.Ordinal))
            {
                content.FillColor(Highlight)
                    .Op("re", inset, y - rowHeight, box.Width - 2 * inset, rowHeight)
                    .Op("f");
            }
            y -= rowHeight;
        }

        // Text rows use the same row height as the highlights, so each baseline sits one ascent
        // below its shaded row's top.
        y = box.Height - inset - font.Ascent / 1000 * size;
        content.Raw("BT\n").Name(font.Name).Op("Tf", size).FillColor(da.Color);
        for (int i = top; i < options.Count && y + font.Ascent / 1000 * size > inset; i++)
        {
            string text = options[i].DisplayText;
            var bidi = FieldBidi.Resolve(text);
            double x = Align(alignment, box.Width, inset, MeasureLine(font, bidi, text, 0, text.Length, size));
            content.Op("Tm", 1, 0, 0, 1, x, y);
            ShowLine(content, font, bidi, text, 0, text.Length);
            y -= rowHeight;
        }
        content.Raw("ET\n");
    }

    /// <summary>Where a line of the given width starts, by /Q (§12.7.3.3 Table 220).</summary>
    private static double Align(PdfTextAlignment alignment, double width, double inset, double textWidth)
        => alignment switch
        {
            PdfTextAlignment.Center => (width - textWidth) / 2,
            PdfTextAlignment.Right => width - inset - Padding - textWidth,
            _ => inset + Padding
        };

    /// <summary>The advance of a line, bidi aware.</summary>
    private static double MeasureLine(
        IFieldFont font, FieldBidi bidi, string paragraph, int start, int length, double size)
    {
        // Text that needs no reordering is measured as one span.
        if (!bidi.Reorders)
            return font.Measure(paragraph.AsSpan(start, length), size);

        double width = 0;
        foreach (var (runStart, runLength, rightToLeft) in bidi.Runs(paragraph, start, length))
            width += MeasureRun(font, paragraph.AsSpan(runStart, runLength), rightToLeft, size);
        return width;
    }

    /// <summary>Shows a line, run by run in visual order, in the font's own encoding.</summary>
    private static void ShowLine(
        ContentWriter content, IFieldFont font, FieldBidi bidi, string paragraph, int start, int length)
    {
        if (!bidi.Reorders)
        {
            font.WriteText(content, paragraph.AsSpan(start, length));
            content.Raw(" Tj\n");
            return;
        }

        foreach (var (runStart, runLength, rightToLeft) in bidi.Runs(paragraph, start, length))
            WriteRun(content, font, paragraph.AsSpan(runStart, runLength), rightToLeft);
    }

    private static double MeasureRun(IFieldFont font, ReadOnlySpan<char> run, bool rightToLeft, double size)
    {
        // A font that does not shape its own text is given the run in visual form for
        // right-to-left text, both when measuring and when writing.
        if (rightToLeft && !font.ShapesText)
            return font.MeasureRun(FieldBidi.Visual(run, font), size, rightToLeft);

        return font.MeasureRun(run, size, rightToLeft);
    }

    private static void WriteRun(ContentWriter content, IFieldFont font, ReadOnlySpan<char> run, bool rightToLeft)
    {
        if (rightToLeft && !font.ShapesText)
            font.WriteRun(content, FieldBidi.Visual(run, font), rightToLeft);
        else
            font.WriteRun(content, run, rightToLeft);

        content.Raw(" Tj\n");
    }

    /// <summary>The field text split at its line breaks, CR or LF or both (§12.7.3.3).</summary>
    private static string[] Paragraphs(string text)
        => text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    /// <summary>
    /// Every wrapped line of every paragraph, with where it starts in its own paragraph.
    /// </summary>
    private static List<Line> WrapLines(string[] paragraphs, IFieldFont font, double size, double width)
    {
        var lines = new List<Line>();
        for (int p = 0; p < paragraphs.Length; p++)
        {
            string paragraph = paragraphs[p];
            int at = 0;
            foreach (string line in Wrap(paragraph, font, size, width))
            {
                // Wrap splits on spaces, so searching from the end of the previous line skips the
                // space between them. An empty line has nothing to search for and stays at the
                // current position.
                int start = line.Length == 0 ? at : paragraph.IndexOf(line, at, StringComparison.Ordinal);
                if (start < 0)
                    start = at; // Defensive: the line is not found where expected

                lines.Add(new Line(p, start, line.Length));
                // Lines of one paragraph are found in order, so each search starts where the last
                // line ended. Repeated words therefore cannot match an earlier occurrence.
                at = start + line.Length;
            }
        }
        return lines;
    }

    /// <summary>
    /// Breaks a text into the lines to show: at each explicit break the text carries (CR, LF or
    /// CR-LF), and at spaces once a line outgrows the width (§12.7.3.3).
    /// </summary>
    internal static List<string> Wrap(string text, IFieldFont font, double size, double width)
    {
        var lines = new List<string>();
        // Breaks are split here too, so Wrap works on raw field text; paragraphs passed in from
        // WrapLines have none left.
        foreach (string paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = new StringBuilder();
            foreach (string word in paragraph.Split(' '))
            {
                // Consecutive spaces give empty words, and joining with " " keeps every space in
                // the line.
                var grown = line.Length == 0 ? word : line + " " + word;
                if (font.Measure(grown.AsSpan(), size) <= width || (line.Length == 0 && font.Measure(word.AsSpan(), size) <= width))
                {
                    line.Clear().Append(grown);
                    continue;
                }

                if (line.Length > 0)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }

                // One word too long for a line is broken between code points, each piece as
                // wide as fits; the last piece starts the next line.
                for (int i = 0; i < word.Length;)
                {
                    int end = i;
                    double fragmentWidth = 0;

                    while (end < word.Length)
                    {
                        int characterLength = FormCos.CodePointLength(word.AsSpan(), end);
                        double characterWidth = font.Measure(word.AsSpan(end, characterLength), size);
                        // The end > i test takes at least one code point per piece, even one wider
                        // than the line. Without it, a glyph wider than the width would loop
                        // forever.
                        if (end > i && fragmentWidth + characterWidth > width)
                            break;

                        fragmentWidth += characterWidth;
                        end += characterLength;
                    }

                    // The last piece stays in the open line, so the words that follow can join it.
                    if (end >= word.Length)
                    {
                        line.Append(word.AsSpan(i));
                        break;
                    }

                    lines.Add(word[i..end]);
                    i = end;
                }
            }
            // Each paragraph adds its final line even when empty, so a blank paragraph still takes
            // a row.
            lines.Add(line.ToString());
        }
        return lines;
    }

    // --- Buttons ---

    private static void ButtonAppearances(PdfFormField field, PdfFormWidget widget)
    {
        // The on state comes from the widget's own on state, then a current /AS other than Off,
        // then the field's current state, and finally "Yes".
        string on = widget.OnState
            ?? (widget.Dictionary.GetName(FormNames.AS) is { } current && !current.Equals(FormNames.Off)
                ? FormCos.NameText(current) : null)
            ?? ButtonStates.Current(field) ?? "Yes";

        PdfDictionary ap;
        ap = widget.Dictionary.GetDictionary(FormNames.AP);
        if (ap is null)
        {
            ap = new PdfDictionary();
            widget.Dictionary[FormNames.AP] = ap;
        }

        var name = FormCos.NameOf(on);
        var states = ap.Get(PdfName.N) as PdfDictionary;
        if (states is null)
        {
            // A single stream /N becomes the appearance of the on state, so what it drew
            // is kept
            PdfObject? shared = ap.Get(PdfName.N) is PdfStream ? ap[PdfName.N] : null;
            states = new PdfDictionary();
            if (shared is not null)
                states[name] = shared;
            ap[PdfName.N] = states;
        }

        var box = Layout(widget);
        // Radio buttons get a round frame and a dot; check boxes get a square frame and a check.
        bool round = field is PdfRadioButtonField;
        // A state the file already draws with a stream is left as it is; any other is drawn here.
        if (states.Get(name) is not PdfStream)
            states[name] = OnAppearance(field, widget, box, round);
        // Off shows only the frame, so its appearance has no font resource.
        if (states.Get(FormNames.Off) is not PdfStream)
        {
            var content = new ContentWriter();
            DrawFrame(content, box, round);
            states[FormNames.Off] = Store(field, new Appearance(box, content, null));
        }

        // A widget whose appearance has states needs an /AS naming the one shown (§12.5.5).
        if (widget.Dictionary.Get(FormNames.AS) is null)
            widget.Dictionary[FormNames.AS] = ButtonStates.Current(field) == on ? name : FormNames.Off;
    }

    /// <summary>
    /// The on appearance of a button: a checkmark or a dot drawn in ZapfDingbats, which a
    /// conforming reader has (ISO 32000-2 §9.6.2.2).
    /// </summary>
    private static PdfReference OnAppearance(
        PdfFormField field, PdfFormWidget widget, Box box, bool round)
    {
        var resources = field.Form.EnsureDefaultResources();
        var font = FieldFont.Standard(field.Form.Document, resources, PdfStandardFont.ZapfDingbats, "ZaDb");

        // /DA gives the size and color; the font is always ZapfDingbats, whatever /DA names
        var widgetDictionary = widget.Dictionary;
        var da = DefaultAppearance.Parse(
            FormCos.Text(FormCos.Inherited(widgetDictionary, FormNames.DA)) ?? field.Form.DefaultAppearanceString);
        // /CA names the caption's character; else "4" (a check) for checkboxes, "l" (a large
        // dot) for radio buttons
        string check;
        var mk = widgetDictionary.GetDictionary(FormNames.MK);
        string? caption = FormCos.Text(mk?.Get(FormNames.CA));
        // Only the first UTF-16 unit of /CA is used as the glyph.
        check = caption is { Length: > 0 } ? caption[..1] : round ? "l" : "4";

        var content = new ContentWriter();
        DrawFrame(content, box, round);

        double inset = box.Style is "B" or "I" ? 2 * box.BorderWidth : box.BorderWidth;

        // Set the glyph to fit the widget box (§12.7.4.2), and center it on its advance width
        var metrics = PdfStandardFontExtensions.GetMetrics(PdfStandardFont.ZapfDingbats);
        // The advance is floored at 1 so a zero-width glyph cannot divide the width limit by zero.
        double ink = Math.Max(1, metrics.GetWidth(check[0])); // Advance width in thousandths of the em
        // For example, a 20-point high box with a 1-point inset gives 18 * 0.8 / 0.75 = 19.2,
        // unless the width limit is smaller.
        double size = da.FontSize > 0
            ? da.FontSize
            : Math.Min((box.Height - 2 * inset) * 0.8 / 0.75, (box.Width - 2 * inset) * 0.8 * 1000 / ink);
        size = Math.Max(size, 1);

        double glyphWidth = ink * size / 1000;
        double x = (box.Width - glyphWidth) / 2;
        double y = (box.Height - 0.7 * size) / 2;

        content.Raw("q\nBT\n").Name(font.Name).Op("Tf", size).FillColor(da.Color)
            .Op("Tm", 1, 0, 0, 1, x, y).String(Encoding.Latin1.GetBytes(check)).Raw(" Tj\nET\nQ\n");

        return Store(field, new Appearance(box, content, font));
    }

    // --- Push buttons ---

    /// <summary>
    /// A push button's face shows the /MK /CA caption centered within its border
    /// (§12.7.5.5): <c>/N</c> is the normal state and <c>/D</c> the down one, on a darker
    /// background. Nothing is written when the widget already has a normal appearance.
    /// </summary>
    private static void PushButtonAppearances(PdfFormField field, PdfFormWidget widget)
    {
        var widgetDictionary = widget.Dictionary;
        // An /N of any kind, stream or state dictionary, leaves the widget untouched.
        if (widgetDictionary.GetDictionary(FormNames.AP)?.Get(PdfName.N) is not null)
            return;

        var box = Layout(widget);
        string caption = FormCos.Text(widgetDictionary.GetDictionary(FormNames.MK)?.Get(FormNames.CA)) ?? string.Empty;
        // The down face is the same box with a darker background: the background at three
        // quarters, or 0.75 grey without one.
        var down = box with { Background = box.Background is { Length: > 0 } bg ? Darker(bg) : [0.75] };

        widget.Dictionary[FormNames.AP] = new PdfDictionary
        {
            [PdfName.N] = Store(field, PushButtonFace(field, widget, box, caption)),
            [FormNames.D] = Store(field, PushButtonFace(field, widget, down, caption))
        };
    }

    /// <summary>One state of a push button face: the frame, then the caption, clipped to it.</summary>
    private static Appearance PushButtonFace(PdfFormField field, PdfFormWidget widget, Box box, string caption)
    {
        var (da, font) = FontFor(field, widget, caption);
        var content = new ContentWriter();
        DrawFrame(content, box);

        double inset = box.Style is "B" or "I" ? 2 * box.BorderWidth : box.BorderWidth;
        content.Raw("q\n").Op("re", inset, inset, box.Width - 2 * inset, box.Height - 2 * inset).Raw("W\nn\n");
        if (caption.Length > 0)
            SingleLineText(content, box, inset, font, da, caption, PdfTextAlignment.Center);
        content.Raw("Q\n");

        return new Appearance(box, content, font);
    }

    // --- Storing ---

    private static void WriteNormal(PdfFormWidget widget, Appearance appearance)
    {
        // The widget's /AP becomes a single /N; an earlier /N reference is handed to Store,
        // which updates it in place when this form generated it
        var existing = widget.Dictionary.GetDictionary(FormNames.AP)?[PdfName.N] as PdfReference;

        // The whole /AP is replaced by one holding only /N, so any /D or /R entries it had are
        // dropped.
        widget.Dictionary[FormNames.AP] = new PdfDictionary { [PdfName.N] = Store(widget.Field, appearance, existing) };
    }

    /// <summary>
    /// Installs an appearance as a form XObject stream, its /Resources /Font the font it draws
    /// with (§9.6.3). <paramref name="replacing"/> is an earlier stream, which is overwritten in
    /// place when this form generated it and it is still a stream; otherwise a new object is
    /// added and remembered as generated.
    /// </summary>
    private static PdfReference Store(PdfFormField field, Appearance appearance, PdfReference? replacing = null)
    {
        var stream = new PdfDictionary
        {
            [PdfName.Type] = PdfName.XObject,
            [PdfName.Subtype] = FormNames.Form,
            [FormNames.BBox] = new PdfRectangle(0, 0, appearance.Box.Width, appearance.Box.Height).ToPdfArray()
        };
        // /Matrix is written only for a rotated widget.
        if (!appearance.Box.Matrix.IsIdentity)
            stream[FormNames.Matrix] = appearance.Box.Matrix.ToPdfArray();

        var resources = new PdfDictionary();
        // An appearance without a font still gets an empty /Resources.
        if (appearance.Font is { } font)
            resources[PdfName.Font] = new PdfDictionary { [FormCos.NameOf(font.Name)] = font.FontObject };
        stream[PdfName.Resources] = resources;

        var document = field.Form.Document;
        // The stream is built before the choice between replacing and adding, since both paths
        // install the same object.
        var created = document.ResourceWriter.CreateStream(stream, appearance.Content.Written);

        // An earlier stream is overwritten only if this form generated it, the object still
        // exists, and it is still a stream. An appearance the file brought with it is never
        // replaced; a new object is added instead.
        if (replacing is not null && field.Form.GeneratedAppearances.Contains(replacing.Id.Number)
            && document.File.Objects.Contains(replacing.Id.Number)
            && document.File.Objects[replacing.Id.Number] is PdfStream)
        {
            document.File.Objects.Set(replacing.Id.Number, created);
            return replacing;
        }

        var reference = document.File.Objects.Add(created);
        // The new object number is recorded so that the next Store for this widget can overwrite
        // it in place.
        field.Form.GeneratedAppearances.Add(reference.Id.Number);
        return reference;
    }

    /// <summary>Field paint area and resolved style state.</summary>
    /// <param name="Width">Points.</param>
    /// <param name="Height">Points.</param>
    /// <param name="BorderWidth">Points.</param>
    /// <param name="Style">S, D, B, I, or U.</param>
    /// <param name="BorderColor">The color components of /MK /BC, if any.</param>
    /// <param name="Background">The color components of /MK /BG, if any.</param>
    /// <param name="Matrix">The appearance /Matrix for the widget's /R rotation.</param>
    private readonly record struct Box(
        double Width,
        double Height,
        double BorderWidth,
        string Style,
        double[]? BorderColor,
        double[]? Background,
        PdfMatrix Matrix);

    /// <summary>
    /// An appearance's content stream and the font it draws with, if any.
    /// </summary>
    private sealed record Appearance(Box Box, ContentWriter Content, IFieldFont? Font);

    /// <summary>One <paramref name="Length"/>-long line of a paragraph at <paramref name="Start"/> within it.</summary>
    private readonly record struct Line(int Paragraph, int Start, int Length);
}
