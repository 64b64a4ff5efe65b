using System.Buffers;

using Garrarix.Pdf.Content;

namespace Garrarix.Pdf.Graphics;

public sealed partial class PdfCanvas
{
    /// <summary>
    /// Sets the horizontal scaling Tz, as a percentage of normal (100 is normal). The scale
    /// applies after the character and word spacing of the glyph it follows (9.3.4).
    /// </summary>
    /// <param name="percent">The scaling percentage (ISO 32000-2, Tz).</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas SetHorizontalScaling(double percent) =>
        TextState("Tz"u8, percent, nameof(SetHorizontalScaling) + " (Tz)");

    /// <summary>
    /// Sets the leading TL (ISO 32000-2, 9.3.6): the vertical distance moved by a new text
    /// line. Negative leading moves the lines in the other direction.
    /// </summary>
    /// <param name="leading">
    /// The leading, in unscaled text space units, from one line's base to the next.
    /// </param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas SetLeading(double leading) =>
        TextState("TL"u8, leading, nameof(SetLeading) + " (TL)");

    /// <summary>
    /// Sets the text rise Ts, a raise of the baseline without changing the scale.
    /// </summary>
    /// <param name="rise">
    /// The rise, in unscaled text space units, above the previous baseline (ISO 32000-2, 9.3.7).
    /// </param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas SetTextRise(double rise) =>
        TextState("Ts"u8, rise, nameof(SetTextRise) + " (Ts)");

    /// <summary>
    /// Sets the text rendering mode Tr: fill, stroke or clip the glyph outlines, or render
    /// the text invisible (ISO 32000-2, 9.3.6 and Table 106).
    /// </summary>
    /// <param name="mode">The rendering mode (ISO 32000-2, Tr and Table 106).</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas SetTextRenderingMode(PdfTextRenderingMode mode)
    {
        Require(Allowed.PageOrText, nameof(SetTextRenderingMode) + " (Tr)");
        int start = _buffer.WrittenCount;

        ContentSyntax.WriteInteger(_buffer, (int)mode);
        Operator("Tr"u8);

        // The text parameters are edited only on a change, because EditText records an edit at the
        // current saved-state depth.
        if (mode != TextParams.RenderingMode)
        {
            EditText().RenderingMode = mode;
        }

        // The capture receives the byte range of the operand and operator just written.
        _capture?.RenderingModes.Add((start, _buffer.WrittenCount));
        return this;
    }

    /// <summary>
    /// Moves the current text position by (<paramref name="tx"/>, <paramref name="ty"/>)
    /// (ISO 32000-2, Td) and sets the text matrix and text line matrix from it (9.4.2).
    /// Only allowed inside a text object.
    /// </summary>
    /// <param name="tx">The horizontal move, in unscaled text space units.</param>
    /// <param name="ty">The vertical move, in unscaled text space units.</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas MoveText(double tx, double ty)
    {
        Require(Allowed.Text, nameof(MoveText) + " (Td)");
        int start = _buffer.WrittenCount;

        Emit("Td"u8, [tx, ty]);
        CaptureMoveText(tx, ty, start, null);
        return this;
    }

    /// <summary>
    /// Moves the current text position by (<paramref name="tx"/>, <paramref name="ty"/>)
    /// and sets the leading used by <see cref="NextLine"/> to
    /// <c>-</c><paramref name="ty"/> (ISO 32000-2, TD and 9.3.6).
    /// </summary>
    /// <param name="tx">The horizontal move, in unscaled text space units.</param>
    /// <param name="ty">The vertical move, in unscaled text space units.</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas MoveTextAndSetLeading(double tx, double ty)
    {
        Require(Allowed.Text, nameof(MoveTextAndSetLeading) + " (TD)");
        int start = _buffer.WrittenCount;

        Emit("TD"u8, [tx, ty]);

        // TD sets the leading to -ty, so TD 0 -14 sets 14. The edit is skipped when the value
        // would not change.
        if (-ty != TextParams.Leading)
        {
            EditText().Leading = -ty;
        }

        // The TL replay lets the capture reproduce the leading change made by TD.
        CaptureMoveText(
            tx,
            ty,
            start,
            TextStateReplay("TL"u8, -ty, default, 0d));
        return this;
    }

    /// <summary>
    /// Sets the <i>text matrix</i> and the <i>text line matrix</i> to
    /// <paramref name="matrix"/> (ISO 32000-2, Tm and 9.4.2). The operator does not
    /// concatenate with the current text matrix but replaces it.
    /// </summary>
    /// <param name="matrix">
    /// The six coefficients of the affine transform from text space to user space (ISO
    /// 32000-2, 8.3.3).
    /// </param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas SetTextMatrix(PdfMatrix matrix) =>
        SetTextMatrix(matrix.A, matrix.B, matrix.C, matrix.D, matrix.E, matrix.F);

    /// <summary>
    /// Sets the <i>text matrix</i> and the <i>text line matrix</i> (ISO 32000-2, Tm) to the
    /// affine transform a, b, c, d, e, f (9.4.2).
    /// </summary>
    /// <param name="a">The matrix coefficient a.</param>
    /// <param name="b">The matrix coefficient b.</param>
    /// <param name="c">The matrix coefficient c.</param>
    /// <param name="d">The matrix coefficient d.</param>
    /// <param name="e">The horizontal translation.</param>
    /// <param name="f">The vertical translation.</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas SetTextMatrix(double a, double b, double c, double d, double e, double f)
    {
        Require(Allowed.Text, nameof(SetTextMatrix) + " (Tm)");
        int start = _buffer.WrittenCount;

        Emit("Tm"u8, [a, b, c, d, e, f]);
        CaptureTextMatrix(new PdfMatrix(a, b, c, d, e, f), start);
        return this;
    }

    /// <summary>
    /// Moves the current text position to the start of the next line, as if
    /// <see cref="MoveText"/> were called with zero horizontal displacement and the
    /// negative leading (ISO 32000-2, T* and 9.3.6).
    /// </summary>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas NextLine()
    {
        Require(Allowed.Text, nameof(NextLine) + " (T*)");
        int start = _buffer.WrittenCount;

        Operator("T*"u8);
        // The move uses the leading in force now: with leading 12 it moves by (0, -12).
        CaptureMoveText(0, -TextParams.Leading, start, null);
        return this;
    }

    /// <summary>
    /// Paints <paramref name="text"/> at the current text position in the selected font
    /// (ISO 32000-2, Tj and 9.4.3).
    /// </summary>
    /// <param name="text">The characters of the text.</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas ShowText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return ShowText(text.AsSpan());
    }

    /// <summary>
    /// Paints <paramref name="text"/> at the current text position in the selected font
    /// (ISO 32000-2, Tj and 9.4.3). When the font splits the text across several fonts,
    /// each run is shown in its own font.
    /// </summary>
    /// <param name="text">The characters of the text.</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas ShowText(ReadOnlySpan<char> text)
    {
        PdfFont font = RequireFont(nameof(ShowText) + " (Tj)");
        ArrayBufferWriter<byte> encoded = TextBuffer();

        // A string in Tj is shown in a single font, so text spanning fonts goes through ShowRuns,
        // which shows each run in its own font.
        if (EncodeRuns(font, text, encoded) is { } runs)
        {
            // A copy, so the codes no longer depend on the writer's later contents.
            ShowRuns(font, encoded.WrittenSpan.ToArray(), runs, default);
            return this;
        }

        int start = _buffer.WrittenCount;
        WriteText(font, encoded.WrittenSpan);
        Operator("Tj"u8);
        CaptureShow(text, encoded.WrittenSpan, default, true, start);
        return this;
    }

    /// <summary>
    /// Paints glyph codes that are already encoded for the selected font (ISO 32000-2, Tj).
    /// </summary>
    /// <param name="codes">The glyph codes.</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas ShowEncodedText(ReadOnlySpan<byte> codes)
    {
        PdfFont font = RequireFont(nameof(ShowEncodedText) + " (Tj)");
        int start = _buffer.WrittenCount;

        WriteText(font, codes);
        Operator("Tj"u8);
        // Pre-encoded codes come with no characters, and the flag that ShowText passes as true is
        // false here.
        CaptureShow(default, codes, default, false, start);
        return this;
    }

    /// <summary>
    /// Paints glyph codes that are already encoded for the selected font, with a position
    /// adjustment at given offsets (ISO 32000-2, TJ and 9.4.3).
    /// </summary>
    /// <param name="codes">The glyph codes.</param>
    /// <param name="adjustments">
    /// The adjustments, each at an offset into <paramref name="codes"/>; the offsets must
    /// not decrease and must lie within the codes.
    /// </param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    /// <exception cref="ArgumentException">An offset is out of order or out of range.</exception>
    public PdfCanvas ShowEncodedTextWithPositioning(
        ReadOnlySpan<byte> codes, ReadOnlySpan<PdfCodeAdjustment> adjustments)
    {
        PdfFont font = RequireFont(nameof(ShowEncodedTextWithPositioning) + " (TJ)");

        // All offsets are checked before anything is written, so a throw leaves the content stream
        // untouched. Equal offsets, and an offset equal to codes.Length, are allowed: with 5 code
        // bytes, 0, 2, 2, 5 passes, while 3 followed by 1 throws.
        int previous = 0;
        foreach (PdfCodeAdjustment adjustment in adjustments)
        {
            if (adjustment.Offset < previous || adjustment.Offset > codes.Length)
            {
                throw new ArgumentException(
                    $"Adjustment offsets must not decrease and must lie within the {codes.Length} code bytes; got {adjustment.Offset} after {previous}.",
                    nameof(adjustments));
            }

            ContentSyntax.Validate(adjustment.Amount, nameof(adjustments));
            previous = adjustment.Offset;
        }

        int start = _buffer.WrittenCount;
        WritePositioned(font, codes, adjustments);
        Operator("TJ"u8);
        CaptureShow(default, codes, adjustments, false, start);
        return this;
    }

    /// <summary>
    /// Moves to the next line and paints <paramref name="text"/> there (ISO 32000-2, ' and
    /// 9.4.3; see <see cref="ShowText(string)"/>).
    /// </summary>
    /// <param name="text">The characters of the text.</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas NextLineShowText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        PdfFont font = RequireFont(nameof(NextLineShowText) + " (')");
        ArrayBufferWriter<byte> encoded = TextBuffer();

        if (EncodeRuns(font, text, encoded) is { } runs)
        {
            // The ' operator shows in one font, so a multi-font show becomes T* followed by the
            // runs. The codes are copied before NextLine writes anything.
            byte[] codes = encoded.WrittenSpan.ToArray();
            NextLine();
            ShowRuns(font, codes, runs, default);
            return this;
        }

        int start = _buffer.WrittenCount;
        WriteText(font, encoded.WrittenSpan);

        // T* then Tj (9.4.3): the line trip, then the show.
        Operator("'"u8);
        // The move is captured before the show, in the order ' performs them, using the leading in
        // force now.
        CaptureMoveText(0, -TextParams.Leading, -2, null);
        CaptureShow(text, encoded.WrittenSpan, default, true, start);
        return this;
    }

    /// <summary>
    /// Sets the word and character spacing (Tw and Tc), moves to the next line, and paints
    /// <paramref name="text"/> there (ISO 32000-2, " and 9.4.3; see
    /// <see cref="ShowText(string)"/>).
    /// </summary>
    /// <param name="wordSpacing">Tw: the additional spacing given to the single code 32 in a
    /// simple font, in unscaled text space units.</param>
    /// <param name="characterSpacing">Tc: the additional spacing given to every glyph, in
    /// unscaled text space units.</param>
    /// <param name="text">The characters of the text.</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas NextLineShowText(double wordSpacing, double characterSpacing, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Both numbers are validated before any byte is written.
        ContentSyntax.Validate(wordSpacing, nameof(wordSpacing));
        ContentSyntax.Validate(characterSpacing, nameof(characterSpacing));
        PdfFont font = RequireFont(nameof(NextLineShowText) + " (\")");
        ArrayBufferWriter<byte> encoded = TextBuffer();

        if (EncodeRuns(font, text, encoded) is { } runs)
        {
            byte[] codes = encoded.WrittenSpan.ToArray();

            // In the multi-font path each setter emits its own operator and updates the state,
            // followed by T* and the runs.
            SetWordSpacing(wordSpacing)
                .SetCharacterSpacing(characterSpacing)
                .NextLine();

            ShowRuns(font, codes, runs, default);
            return this;
        }

        int start = _buffer.WrittenCount;
        // The operand order is aw, ac, string, then the " operator.
        ContentSyntax.WriteNumber(_buffer, wordSpacing);
        ContentSyntax.WriteNumber(_buffer, characterSpacing);
        WriteText(font, encoded.WrittenSpan);

        // Tw Tc T* then Tj (9.4.3): both spacings, then the line trip, then the show.
        Operator("\""u8);

        // The operator's effect on the text state (9.3.2): both spacings.
        if (wordSpacing != TextParams.WordSpacing || characterSpacing != TextParams.CharacterSpacing)
        {
            // Both spacings are written together once either one changes.
            ref TextParameters editText = ref EditText();
            editText.WordSpacing = wordSpacing;
            editText.CharacterSpacing = characterSpacing;
        }

        // The leading read here is unaffected by the spacing edit just made.
        CaptureMoveText(0, -TextParams.Leading, -2, null);
        CaptureShow(text, encoded.WrittenSpan, default, true, start);
        // " sets Tw and Tc as a side effect of the show, so the capture receives them as a replay
        // after it.
        byte[] statePair = TextStateReplay("Tw"u8, wordSpacing, "Tc"u8, characterSpacing);
        if (statePair is not null)
        {
            _capture.ReplayAfterShow(start, statePair);
        }

        return this;
    }

    // --- internals ---

    /// <summary>
    /// Encodes <paramref name="text"/> with <paramref name="font"/> into
    /// <paramref name="encoded"/> and returns its runs when they span more than one font;
    /// <c>null</c> says the selected font draws every character itself.
    /// </summary>
    /// <param name="font">The selected font.</param>
    /// <param name="text">The characters to encode.</param>
    /// <param name="encoded">Receives the codes.</param>
    /// <returns>The runs, or <c>null</c>.</returns>
    private PdfFont.FontRun[] EncodeRuns(
        PdfFont font, ReadOnlySpan<char> text, ArrayBufferWriter<byte> encoded)
    {
        List<PdfFont.FontRun> runs = Runs();
        AppendRuns(font, text, encoded, runs);
        // ToArray copies because the list is the canvas's own and the next show clears it. Null
        // sends the caller down the single-font path, which also covers empty text.
        return SpansResources(font, runs) ? runs.ToArray() : null;
    }

    /// <summary>The canvas's run buffer, reused across shows and emptied.</summary>
    /// <returns>The buffer, open for the caller's runs.</returns>
    private List<PdfFont.FontRun> Runs()
    {
        // One list serves every show, and clearing it here drops the previous show's runs.
        List<PdfFont.FontRun> runs = _runs ??= [];
        runs.Clear();
        return runs;
    }

    /// <summary>
    /// Appends the encoding of <paramref name="text"/> to <paramref name="runs"/> — split
    /// into runs by the font when it can, otherwise as one run in the font — and merges a
    /// run that continues the previous one in the same font into that one.
    /// </summary>
    /// <param name="font">The selected font.</param>
    /// <param name="text">The characters to encode.</param>
    /// <param name="encoded">
    /// The buffer the codes are written into, possibly already holding the codes of an
    /// earlier run — so a run's length is the growth of the buffer, not the whole of it.
    /// </param>
    /// <param name="runs">Receives the runs.</param>
    private static void AppendRuns(
        PdfFont font,
        ReadOnlySpan<char> text,
        ArrayBufferWriter<byte> encoded,
        List<PdfFont.FontRun> runs)
    {
        int start = encoded.WrittenCount;
        int before = runs.Count;

        if (!font.TryEncodeRuns(text, encoded, runs))
        {
            // A font that cannot split the text encodes it whole as one run. The run's length is
            // what this call added: 6 bytes before and 10 after give a run of 4.
            font.Encode(text, encoded);
            runs.Add(new PdfFont.FontRun(font, encoded.WrittenCount - start));
        }

        // Only the seam between the earlier runs and the first new one is merged, so [F1:3]
        // followed by [F1:2, F2:4] gives [F1:5, F2:4]. before > 0 keeps runs[before - 1] in range,
        // and runs.Count > before skips text that added no run.
        if (before > 0 && runs.Count > before)
        {
            PdfFont.FontRun last = runs[before - 1];
            PdfFont.FontRun next = runs[before];

            // Fonts are compared by reference, so two distinct font objects stay separate runs
            // even if they are equal.
            if (ReferenceEquals(last.Font, next.Font))
            {
                runs[before - 1] = last with { Length = last.Length + next.Length };
                runs.RemoveAt(before);
            }
        }
    }

    /// <summary>
    /// Reports whether the encoding spans a font other than the selected one.
    /// </summary>
    /// <param name="font">The selected font.</param>
    /// <param name="runs">The encoding's runs.</param>
    /// <returns><c>true</c> when <paramref name="runs"/> use another font.</returns>
    private static bool SpansResources(PdfFont font, List<PdfFont.FontRun> runs)
    {
        foreach (PdfFont.FontRun run in runs)
        {
            // Reference identity decides, and an empty run list gives false.
            if (!ReferenceEquals(run.Font, font))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes the positioned show's array (ISO 32000-2, TJ and 9.4.3): the codes in
    /// strings, with an adjustment number at each offset.
    /// </summary>
    /// <param name="font">The font the strings are written for.</param>
    /// <param name="codes">The codes, in writing order.</param>
    /// <param name="adjustments">The adjustments, each at an offset into the codes.</param>
    private void WritePositioned(
        PdfFont font, ReadOnlySpan<byte> codes, ReadOnlySpan<PdfCodeAdjustment> adjustments)
    {
        _buffer.Write("["u8);
        int at = 0;
        foreach (PdfCodeAdjustment adjustment in adjustments)
        {
            // The codes up to each offset are written as one string before its number. With codes
            // ABCDE, -120 at 2 and 40 at 5, the array is [(AB) -120 (CDE) 40]. An adjustment at 0
            // comes before any string, and equal offsets write their numbers side by side.
            if (adjustment.Offset > at)
            {
                WriteText(font, codes.Slice(at, adjustment.Offset - at));
                at = adjustment.Offset;
            }

            ContentSyntax.WriteNumber(_buffer, adjustment.Amount);
        }

        // Codes after the last offset get a final string. Without adjustments all codes form one
        // string, and without codes the array is empty.
        if (at < codes.Length)
        {
            WriteText(font, codes[at..]);
        }

        _buffer.Write("] "u8);
    }

    /// <summary>
    /// Writes codes the way the font asks: hex strings for a font that uses them, literal
    /// strings otherwise.
    /// </summary>
    /// <param name="font">The font.</param>
    /// <param name="codes">The codes.</param>
    private void WriteText(PdfFont font, ReadOnlySpan<byte> codes)
    {
        if (font.UsesHexStrings)
        {
            ContentSyntax.WriteHexString(_buffer, codes);
        }
        else
        {
            ContentSyntax.WriteString(_buffer, codes);
        }
    }

    /// <summary>
    /// Reports the selected font, or refuses a show that has none.
    /// </summary>
    /// <param name="op">The show operator naming the caller.</param>
    /// <returns>The selected font.</returns>
    private PdfFont RequireFont(string op)
    {
        Require(Allowed.Text, op);
        // Require runs first, so a show outside a text object reports that before reporting a
        // missing font.
        return _state.Font ?? throw new InvalidOperationException(
            op + " needs a font; call SetFont() first.");
    }

    // --- graphics parameters (ISO 32000-2, Table 52) ---

    /// <summary>
    /// Mutates the text parameters at the current saved-state depth, so that
    /// <see cref="RestoreTracked"/> can undo the change along with the state.
    /// </summary>
    /// <returns>The block's parameters.</returns>
    private ref TextParameters EditText() =>
        ref (_textParameters ??= new Tracked<TextParameters>(InitialText)).Edit(SavedStateDepth);

    /// <summary>
    /// Mutates the stroking parameters at the current saved-state depth.
    /// </summary>
    /// <returns>The block's parameters.</returns>
    private ref StrokeParameters EditStroke()
    {
        // The tracker is created on the first edit; until then the initial parameters apply.
        return ref (_strokeParameters ??= new Tracked<StrokeParameters>(InitialStroke)).Edit(SavedStateDepth);
    }

    /// <summary>
    /// Mutates the paint parameters at the current saved-state depth.
    /// </summary>
    /// <returns>The block's parameters.</returns>
    private ref PaintParameters EditPaint()
    {
        return ref (_paintParameters ??= new Tracked<PaintParameters>(InitialPaint)).Edit(SavedStateDepth);
    }

    /// <summary>
    /// Unwinds the tracked graphics parameters to a saved depth.
    /// </summary>
    /// <param name="depth">The depth to unwind to.</param>
    private void RestoreTracked(int depth)
    {
        // A tracker that was never created was never edited, so there is nothing to unwind.
        _textParameters?.Restore(depth);
        _strokeParameters?.Restore(depth);
        _paintParameters?.Restore(depth);
    }

    /// <summary>Clears the patterns, for a colour space that makes them meaningless.</summary>
    private void ForgetPatterns()
    {
        // Skipping the edit when no pattern is set avoids recording an edit at this depth.
        if (PaintParams.FillPattern is not null || PaintParams.StrokePattern is not null)
        {
            ref PaintParameters paint = ref EditPaint();
            paint.FillPattern = null;
            paint.StrokePattern = null;
        }
    }

    // --- 3D projection ---

    /// <summary>Reports whether drawing positions are being projected.</summary>
    public bool IsProjecting => _projection is not null;

    /// <summary>
    /// Maps a position, as the caller said it in user space, into the content stream's own
    /// space.
    /// </summary>
    /// <param name="x">The position's x coordinate, in the caller's space.</param>
    /// <param name="y">The position's y coordinate, in the caller's space.</param>
    /// <returns>
    /// The position in the content stream's space: through the projection and its emission
    /// matrix while positions are being projected, otherwise through the current
    /// transformation matrix.
    /// </returns>
    public PdfPoint MapToContentSpace(double x, double y)
    {
        if (_projection is not { } projection)
        {
            return _state.Ctm.Transform(new PdfPoint(x, y));
        }

        // Under projection, the CTM goes into the projection's map, and the emission matrix then
        // carries the result to content space.
        return projection.EmissionCtm.Transform(projection.Map(_state.Ctm, x, y));
    }

    /// <summary>
    /// Draws the content <paramref name="draw"/> emits with positions carried through
    /// <paramref name="matrix"/>.
    /// </summary>
    /// <param name="matrix">
    /// The 4×4 matrix mapping the canvas's 3D space onto the page's 2D space; see
    /// <see cref="PdfMatrix3D"/>.
    /// </param>
    /// <param name="draw">
    /// The content to paint, drawn through this canvas; it must leave the canvas balanced.
    /// </param>
    /// <param name="options">How <paramref name="draw"/> is carried out, or
    /// <see cref="PdfProjectionOptions.Default"/>.</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas Transform3D(PdfMatrix3D matrix, Action<PdfCanvas> draw, PdfProjectionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(draw);
        options ??= PdfProjectionOptions.Default;
        // Arguments are checked before the canvas state, so a bad matrix throws ArgumentException
        // even where the canvas would also refuse the call.
        CheckFinite(matrix);
        Require(Allowed.Page, nameof(Transform3D));

        // A surface turned away is not drawn unless its back face is to be visible.
        if (!options.BackfaceVisible && matrix.IsBackFacing)
        {
            // Culling returns before draw is invoked, so the callback's side effects do not happen
            // for a back-facing surface.
            return this;
        }

        if (options.Mode == PdfProjection.Mesh)
        {
            // The drawing goes into a form first, which is then drawn under the projection.
            PdfRectangle bounds = options.Bounds
                ?? throw new InvalidOperationException(
                    nameof(PdfProjection) + "." + nameof(PdfProjection.Mesh) + " needs "
                    + nameof(PdfProjectionOptions.Bounds) + ": the extent of the content to draw into a form.");

            PdfFormXObject form = new(bounds);
            draw(form.Canvas);
            // The form is finished before anything reaches this canvas; the callback's content
            // only appears here through DrawXObject.
            form.Canvas.EnsureComplete();

            return WithProjection(matrix, options, canvas => canvas.DrawXObject(form));
        }

        // An affine mapping with no projection in force is applied as a plain transform.
        if (_projection is null && options.Mode == PdfProjection.GraphicsState
            && matrix.TryGetAffine2D(out PdfMatrix affine))
        {
            // A near-zero determinant collapses the content to a line or a point. The method then
            // returns without calling draw or writing anything.
            if (Math.Abs(affine.Determinant) < 1e-12)
            {
                return this;
            }

            // SaveState and RestoreState bracket the draw, so the transform does not outlive it.
            SaveState().Transform(affine);
            RunBalanced(draw);
            return RestoreState();
        }

        return WithProjection(matrix, options, draw);
    }

    /// <summary>
    /// Draws a scene graph of 3D planes (see <see cref="PdfScene3D"/>), calling
    /// <see cref="Transform3D"/> once per plane, farthest first.
    /// </summary>
    /// <param name="build">The callback that adds planes to the scene graph being built.</param>
    /// <param name="perspective">
    /// The perspective distance; <c>+∞</c>, the default, gives parallel projection. See
    /// <see cref="PdfMatrix3D.PerspectiveFrom"/>.
    /// </param>
    /// <param name="perspectiveOrigin">
    /// The origin of the perspective; the default is (0, 0).
    /// </param>
    /// <param name="options">
    /// How the drawing is carried out; see <see cref="PdfProjectionOptions"/>.
    /// </param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    public PdfCanvas Scene3D(
        Action<PdfScene3D> build,
        double perspective = double.PositiveInfinity,
        PdfPoint? perspectiveOrigin = null,
        PdfProjectionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(build);
        // The perspective matrix is built once and combined with every plane's transform.
        PdfMatrix3D projection = PdfMatrix3D.PerspectiveFrom(perspective).WithOrigin(
            perspectiveOrigin?.X ?? 0,
            perspectiveOrigin?.Y ?? 0,
            0);

        Require(Allowed.Page, nameof(Scene3D));

        var scene = new PdfScene3D();
        build(scene);

        options ??= PdfProjectionOptions.Default;

        // Farthest first: each plane is painted over by the nearer ones.
        foreach (PdfScene3D.ScenePlane plane in scene.InPaintOrder())
        {
            // The plane's own bounds and backface flag replace those in the caller's options, and
            // the rest of the options apply to every plane. Each plane goes through Transform3D,
            // so it is culled and checked on its own.
            Transform3D(
                plane.Transform * projection,
                plane.Draw,
                options with { Bounds = plane.Bounds, BackfaceVisible = plane.BackfaceVisible });
        }

        return this;
    }

    /// <summary>Refuses a 3D matrix with an entry that is not finite.</summary>
    /// <param name="matrix">The matrix to check.</param>
    /// <exception cref="ArgumentException">An entry is infinite or NaN.</exception>
    private static void CheckFinite(PdfMatrix3D matrix)
    {
        // All sixteen entries are checked, the perspective ones included, before anything is
        // written.
        ReadOnlySpan<double> entries =
        [
            matrix.M11, matrix.M12, matrix.M13, matrix.M14,
            matrix.M21, matrix.M22, matrix.M23, matrix.M24,
            matrix.M31, matrix.M32, matrix.M33, matrix.M34,
            matrix.M41, matrix.M42, matrix.M43, matrix.M44,
        ];

        foreach (double value in entries)
        {
            if (!double.IsFinite(value))
            {
                throw new ArgumentException("Every entry of a 3D matrix must be finite.", nameof(matrix));
            }
        }
    }

    /// <summary>
    /// Maps positions through <paramref name="matrix"/>, composed with any projection
    /// already in force, for <paramref name="draw"/>'s duration, inside a saved state.
    /// </summary>
    /// <param name="matrix">The 4×4 matrix of the projection.</param>
    /// <param name="options">How the drawing is carried out.</param>
    /// <param name="draw">The content to paint.</param>
    /// <returns>This <see cref="PdfCanvas"/> for method chaining.</returns>
    private PdfCanvas WithProjection(PdfMatrix3D matrix, PdfProjectionOptions options, Action<PdfCanvas> draw)
    {
        // SaveState comes before the invertibility check so that the early RestoreState has a
        // state to pop. A singular CTM draws nothing, and draw is never called.
        SaveState();
        Projection? outer = _projection;
        if (!_state.Ctm.TryInvert(out PdfMatrix inverse))
        {
            return RestoreState();
        }

        // In the nested case the current user space is first taken through the CTM and the outer
        // EntryInverse, then through the outer homography. Every position therefore ends in the
        // outermost emission space.
        var homography = Homography.From3D(matrix);

        // A nested projection composes with the outer one and keeps its emission matrix.
        _projection = outer is null
            ? new Projection(homography, inverse, _state.Ctm, options, outer)
            : new Projection(
                homography * Homography.FromAffine(_state.Ctm * outer.EntryInverse) * outer.H,
                inverse,
                outer.EmissionCtm,
                options,
                outer);
        // The finally restores the outer projection even when draw throws, so later calls do not
        // keep projecting through this one.
        try
        {
            RunBalanced(draw);
        }
        finally
        {
            _projection = outer;
        }

        return RestoreState();
    }

    /// <summary>
    /// Draws through <paramref name="draw"/> and then requires the canvas to be balanced:
    /// the same saved-state and marked-content depth, and no open text object or path.
    /// </summary>
    /// <param name="draw">The content to paint.</param>
    /// <exception cref="InvalidOperationException">The drawing left the canvas unbalanced.</exception>
    private void RunBalanced(Action<PdfCanvas> draw)
    {
        int depth = SavedStateDepth;
        int marks = _markedDepth;

        draw(this);

        // Depths are taken before draw and compared after it, so this error comes after the
        // content has already been written.
        if (SavedStateDepth != depth || _mode != Mode.None || _markedDepth != marks)
        {
            throw new InvalidOperationException(
                "The content drawn inside Transform3D left the canvas unbalanced: every SaveState "
                + "needs a RestoreState, and text objects, paths and marked content must be closed "
                + "before it returns.");
        }
    }

    // --- the projected path operators: the positions are accumulated in the projected
    //     path rather than written directly ---

    /// <summary>Projects a <c>m</c> operator.</summary>
    /// <param name="x">The first coordinate of "x y", in user space units.</param>
    /// <param name="y">The second coordinate of "x y", in user space units.</param>
    private void ProjectMoveTo(double x, double y)
    {
        // Operands are validated before they reach the projected path, so a bad value leaves the
        // path unchanged.
        ContentSyntax.Validate(x, nameof(x));
        ContentSyntax.Validate(y, nameof(y));
        _projection.Path.MoveTo(this, x, y);
    }

    /// <summary>Projects an <c>l</c> operator.</summary>
    /// <param name="x">The first coordinate of "x y", in user space units.</param>
    /// <param name="y">The second coordinate of "x y", in user space units.</param>
    private void ProjectLineTo(double x, double y)
    {
        ContentSyntax.Validate(x, nameof(x));
        ContentSyntax.Validate(y, nameof(y));
        _projection.Path.LineTo(this, x, y);
    }

    /// <summary>Projects a <c>c</c> operator.</summary>
    /// <param name="x1">The first coordinate of "x1 y1 x2 y2 x3 y3", in user space units.</param>
    /// <param name="y1">The second coordinate of "x1 y1 x2 y2 x3 y3", in user space units.</param>
    /// <param name="x2">The third coordinate of "x1 y1 x2 y2 x3 y3", in user space units.</param>
    /// <param name="y2">The fourth coordinate of "x1 y1 x2 y2 x3 y3", in user space units.</param>
    /// <param name="x3">The fifth coordinate of "x1 y1 x2 y2 x3 y3", in user space units.</param>
    /// <param name="y3">The sixth coordinate of "x1 y1 x2 y2 x3 y3", in user space units.</param>
    private void ProjectCurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        ReadOnlySpan<double> corners = [x1, y1, x2, y2, x3, y3];
        foreach (double corner in corners)
        {
            ContentSyntax.Validate(corner, "x");
        }

        _projection.Path.CurveTo(this, x1, y1, x2, y2, x3, y3);
    }

    /// <summary>Projects a <c>re</c> operator.</summary>
    /// <param name="x">The first coordinate of "x y width height", in user space units.</param>
    /// <param name="y">The second coordinate of "x y width height", in user space units.</param>
    /// <param name="width">The third coordinate of "x y width height", in user space units.</param>
    /// <param name="height">The fourth coordinate of "x y width height", in user space units.</param>
    private void ProjectRectangle(double x, double y, double width, double height)
    {
        ReadOnlySpan<double> corners = [x, y, width, height];
        foreach (double corner in corners)
        {
            ContentSyntax.Validate(corner, nameof(x));
        }

        // "re" is projected as "m l l l h".
        ProjectedPath path = _projection.Path;
        // Under perspective the corners no longer form an axis-aligned rectangle, so each corner
        // is projected. For example, re 10 20 30 40 becomes m 10 20, l 40 20, l 40 60, l 10 60, h.
        path.MoveTo(this, x, y);
        path.LineTo(this, x + width, y);
        path.LineTo(this, x + width, y + height);
        path.LineTo(this, x, y + height);
        path.Close();
    }

    /// <summary>
    /// Writes the projected path, and for a stroke first the line width and dash pattern
    /// scaled by the projection at the path's centre (ISO 32000-2, 8.4.3).
    /// </summary>
    /// <param name="stroke">
    /// <c>true</c> when the path is stroked, so the pen is written too.
    /// </param>
    /// <param name="pen">The pen the path is painted with.</param>
    /// <param name="reset">Whether the path then starts empty.</param>
    private void FlushProjectedPath(bool stroke, in StrokeParameters pen, bool reset = true)
    {
        Projection projection = _projection;
        ProjectedPath path = projection.Path;

        // An empty path writes nothing, not even the line width.
        if (path.IsEmpty)
        {
            return;
        }

        if (stroke && path.HasBounds)
        {
            PdfPoint around = path.LocalCenter;
            // One scale, measured at the path's centre, serves the whole path, even where the
            // projection scales differently elsewhere. Width 2 at scale 1.5 is written as 3.
            double scale = projection.Combined(_state.Ctm).ScaleAt(around.X, around.Y);

            Emit("w"u8, [Clamp(pen.LineWidth * scale)]);

            double[]? dash = pen.Dash;
            if (dash is { Length: > 0 })
            {
                // Rent can return a longer array, so only the first dash.Length entries are filled
                // and written.
                double[] emitted = ArrayPool<double>.Shared.Rent(dash.Length);
                try
                {
                    for (int i = 0; i < dash.Length; i++)
                    {
                        emitted[i] = Clamp(dash[i] * scale);
                    }

                    WriteNumberArray(emitted.AsSpan(0, dash.Length));
                    Emit("d"u8, [Clamp(pen.DashPhase * scale)]);
                }
                finally
                {
                    ArrayPool<double>.Shared.Return(emitted);
                }
            }
        }

        // The path follows the w and d it will be stroked with.
        _buffer.Write(path.Written);

        // reset: false leaves the path in place for a caller that paints it again.
        if (reset)
        {
            path.Reset();
        }
    }

    /// <summary>
    /// Paints the projected path: it is closed where the operator closes it, and each
    /// paint that uses a pattern is replaced by a mesh carrying the projection.
    /// </summary>
    /// <param name="op">The operator's bytes, one or two of them.</param>
    /// <param name="fill">Whether the operator fills.</param>
    /// <param name="stroke">Whether the operator strokes.</param>
    /// <param name="fillPattern">The pattern the fill paints with, or <c>null</c>.</param>
    /// <param name="strokePattern">The pattern the stroke paints with, or <c>null</c>.</param>
    /// <param name="pen">The pen the paint is made with.</param>
    private void PaintProjectedPatterns(
        ReadOnlySpan<byte> op, bool fill, bool stroke,
        PatternColor? fillPattern, PatternColor? strokePattern, in StrokeParameters pen)
    {
        ProjectedPath path = _projection.Path;
        byte marker = op[0];
        if (marker is 0x62 or 0x73) // b and s close the path before painting it
        {
            path.Close();
        }

        // A final asterisk byte (f*, B*, b*) selects the even-odd rule for the fill and its clip.
        bool evenOdd = op[^1] == 0x2A;
        PdfRectangle box = path.LocalBounds;

        if (fill)
        {
            if (fillPattern is not null)
            {
                PdfColor colour = fillPattern.Color;

                // The q/Q pair confines the clip to the mesh, so a stroke painted afterwards is
                // not clipped by the fill's path.
                Operator("q"u8);
                _buffer.Write(path.Written);
                Operator(evenOdd ? "W*"u8 : "W"u8);
                Operator("n"u8);
                MeshPattern(colour, box, stroke: null, in pen);
                Operator("Q"u8);
            }
            else
            {
                // The path is not reset here, so a stroke after the fill writes it again. A
                // fill-and-stroke operator therefore becomes two separate paints.
                _buffer.Write(path.Written);
                Operator(evenOdd ? "f*"u8 : "f"u8);
            }
        }

        if (stroke)
        {
            // A stroking pattern is drawn along the path itself; a solid stroke paints the path.
            if (strokePattern is not null && path.Local is { } local)
            {
                MeshPattern(strokePattern.Color, box, local, in pen);
            }
            else
            {
                // A stroking pattern with no local path falls back to a solid stroke. reset: false
                // is used because the Reset below clears the path for both branches.
                FlushProjectedPath(stroke: true, in pen, reset: false);
                Operator("S"u8);
            }
        }

        // The path is cleared only here, after both paints have read it.
        path.Reset();
    }

    /// <summary>Paints <paramref name="color"/> over <paramref name="box"/>, or along
    /// <paramref name="stroke"/> when one is given, in a form emitted through the current
    /// projection.</summary>
    /// <param name="color">The colour painted.</param>
    /// <param name="box">The local extent covered.</param>
    /// <param name="stroke">The path to stroke, or <c>null</c> to fill the box.</param>
    /// <param name="pen">The pen the stroke is made with.</param>
    private void MeshPattern(PdfColor color, PdfRectangle box, PdfPath? stroke, in StrokeParameters pen)
    {
        PdfMatrix above = _state.Ctm;
        // A singular CTM has no inverse to serve as the form's matrix, so nothing is painted.
        if (!above.TryInvert(out PdfMatrix below))
        {
            return;
        }

        // A stroke needs room beyond its centre line. Line width 2 expands the box by 2 × 5 + 1 =
        // 11, and Widen then adds 1.
        box = Widen(stroke is null ? box : Expand(box, pen.LineWidth * 5 + 1), 1);

        // The form's matrix is the inverse CTM while its canvas applies the CTM, so the two cancel
        // when the form is painted. The colour is therefore laid out in the path's local
        // coordinates.
        PdfFormXObject pattern = new(Widen(Bounds(above, box), 1)) { Matrix = below };
        PdfCanvas canvas = pattern.Canvas.Transform(above);
        if (stroke is null)
        {
            canvas.SetFillColor(color).Rectangle(box.Left, box.Bottom, box.Width, box.Height).Fill();
        }
        else
        {
            canvas.SetStrokeColor(color).SetLineWidth(pen.LineWidth);
            if (pen.Dash is { Length: > 0 } dash)
            {
                canvas.SetDash(dash, pen.DashPhase);
            }

            canvas.AppendPath(stroke).Stroke();
        }

        EmitMesh(pattern, box, _projection.Combined(above), null);
    }

    /// <summary>
    /// Projects a soft mask's transparency group: the group is emitted through the current
    /// projection into a new form, and a mask of the same kind is made of it.
    /// </summary>
    /// <param name="mask">The caller's mask.</param>
    /// <returns>A projecting mask.</returns>
    private PdfSoftMask ProjectSoftMask(PdfSoftMask mask)
    {
        PdfFormXObject group = mask.Group;
        Projection projection = _projection;
        // The group's bounding box is taken through the group's own matrix, giving the space the
        // group is painted in.
        PdfRectangle source = Bounds(group.Matrix, group.BoundingBox);

        // The homography from the group's space to emission's, and the box its image covers.
        Homography map = projection.Combined(_state.Ctm);
        PdfRectangle emitted = EmittedBox(map, source);

        PdfFormXObject flat = new(emitted) { Group = group.Group };
        flat.Canvas.EmitMesh(group, source, map, projection);

        // The mask keeps its kind: a luminosity mask keeps its backdrop and transfer function,
        // while an alpha mask keeps only the transfer function.
        return mask.IsLuminosity
            ? PdfSoftMask.Luminosity(flat, mask.Backdrop, mask.TransferFunction)
            : PdfSoftMask.Alpha(flat, mask.TransferFunction);
    }

    /// <summary>
    /// The region <paramref name="map"/> carries <paramref name="region"/> onto, widened by
    /// one unit — or a large fixed box when a corner of the region is not in front of the
    /// projection, where no finite rectangle bounds the image.
    /// </summary>
    /// <param name="map">The plane being measured.</param>
    /// <param name="region">The box, in the side the map is read from.</param>
    /// <returns>The image's box, clamped.</returns>
    private static PdfRectangle EmittedBox(Homography map, PdfRectangle region)
    {
        PdfRectangle bounds = Bounds(map, region);
        // A homography's w is linear in x and y, so if it exceeds 1e-5 at all four corners, it
        // exceeds it across the whole rectangle. If any corner fails, part of the region maps to
        // infinity or behind the projection, and no finite box bounds the image.
        bool bounded = map.W(region.Left, region.Bottom) > 1e-5
            && map.W(region.Right, region.Bottom) > 1e-5
            && map.W(region.Right, region.Top) > 1e-5
            && map.W(region.Left, region.Top) > 1e-5;

        // An unbounded image gets the fixed ±1,000,000 box, and a bounded one is clamped to ±1e9.
        // Either is then widened by one unit.
        return Widen(
            bounded
                ? new PdfRectangle(
                    Clamp(bounds.Left), Clamp(bounds.Bottom), Clamp(bounds.Right), Clamp(bounds.Top))
                : new PdfRectangle(-1_000_000, -1_000_000, 1_000_000, 1_000_000),
            1);
    }

    /// <summary>
    /// Records the emitted bounds of the projected path as the projection's clip box,
    /// intersected with any clip box already recorded.
    /// </summary>
    private void RecordProjectedClip()
    {
        // A path with no emitted bounds leaves the recorded clip box as it was.
        if (_projection.Path.EmittedBounds is { } clip)
        {
            // The first clip intersects with itself and is recorded unchanged; each later clip can
            // only shrink the box.
            _projection.ClipBox = Intersect(_projection.ClipBox ?? clip, clip);
        }
    }

    /// <summary>The common part of two boxes; an empty box at the corner when they miss.</summary>
    /// <param name="a">One box.</param>
    /// <param name="b">The other one.</param>
    /// <returns>The common part of the two.</returns>
    private static PdfRectangle Intersect(PdfRectangle a, PdfRectangle b)
    {
        double left = Math.Max(a.Left, b.Left);
        double bottom = Math.Max(a.Bottom, b.Bottom);
        // Right and top never fall below left and bottom, so boxes that miss yield a zero-size
        // box. For example, (0,0,10,10) and (20,20,30,30) give (20,20,20,20).
        double right = Math.Max(left, Math.Min(a.Right, b.Right));
        double top = Math.Max(bottom, Math.Min(a.Top, b.Top));

        return new PdfRectangle(left, bottom, right, top);
    }

    /// <summary>Clamps a coordinate into ±1e9; NaN becomes zero.</summary>
    /// <param name="value">The value to clamp.</param>
    /// <returns>The value, clamped.</returns>
    private static double Clamp(double value) =>
        double.IsNaN(value) ? 0 : Math.Clamp(value, -1e9, 1e9);
}
