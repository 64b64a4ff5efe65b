using System.Globalization;
using System.Text;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Fonts;

/// <summary>
/// Lays shaped (complex script) text onto a <see cref="PdfCanvas"/>.
/// </summary>
/// <remarks>
/// <para>
/// This path writes the glyphs a shaper produced, each with the source text it stands for.
/// </para>
/// <para>
/// Lines are reordered to visual (left-to-right) order where needed, because a PDF reader has
/// no shaping engine.
/// </para>
/// <para>
/// Only a <see cref="PdfEmbeddedFont"/> can shape text, because the glyph ids a shaper produces are
/// the font's own.
/// </para>
/// </remarks>
public static class PdfCanvasFontExtensions
{
    // Zero-width space: it shapes to nothing, carries no width, and gives kashida a word to hang
    // off when the source contains no letters at all.
    private const string ZeroWidthSpace = "\u200B";

    // Marked-content tag whose properties carry the source text of an ActualText span.
    private static readonly PdfName ActualText = PdfName.Of("ActualText");

    // Ligatures and scripts rarely map one glyph to one character; an unusual one can make a
    // longer holder, and all it costs is matching it on a few more rows.
    private const int MaxFormatHolderLength = 16;

    /// <summary>
    /// Shows <paramref name="text"/>, shaped with the current font, at the current text position.
    /// </summary>
    public static PdfCanvas ShowShapedText(this PdfCanvas canvas, string text, TextShapingOptions? options = null)
    {
        // Both checks run before the font lookup, so a null argument is reported ahead of a
        // missing or wrong font.
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(text);

        PdfEmbeddedFont font = CurrentFont(canvas);
        // Tabs become spaces here rather than in the shared shaper, because the change is
        // visual and the measured extent has to account for it.
        var shaped = font.Shape(
            text.Contains('\t', StringComparison.Ordinal) ? text.Replace('\t', ' ') : text,
            options);

        return canvas.ShowShapedText(shaped);
    }

    /// <summary>
    /// Shows <paramref name="shaped"/>, text shaped with the current font's font program,
    /// at the current text position: each glyph goes out with the source text of its cluster, and
    /// its offsets and the shaper's advances become text rise and <c>TJ</c> adjustments.
    /// </summary>
    public static PdfCanvas ShowShapedText(this PdfCanvas canvas, ShapedText shaped)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(shaped);

        PdfEmbeddedFont font = CurrentFont(canvas);
        if (shaped.Count == 0)
        {
            return canvas;
        }

        // A run that mixes directions reads back wrongly from its glyphs in drawing order, so its
        // source text travels along as the span's ActualText.
        var marked = MixesDirections(shaped.Text);
        if (marked)
        {
            canvas.BeginMarkedContent("Span", new PdfDictionary { [ActualText] = new PdfString(shaped.Text) });
        }

        // Only the first glyph of a cluster carries the cluster's text; the others stand for none.
        var texts = PdfEmbeddedFont.ClusterTexts(shaped);
        var seen = new HashSet<int>();
        var scale = 1000.0 / shaped.Font.UnitsPerEm;
        if (shaped.IsVertical && font.IsVertical)
        {
            ShowVertical(canvas, font, shaped, texts, seen, scale);
        }
        else
        {
            var writer = new GlyphWriter(canvas, font, shaped);
            // The pen runs in thousandths of text space from the start of the run.
            double pen = 0;
            for (var i = 0; i < shaped.Count; i++)
            {
                var glyph = shaped[i];
                var text = seen.Add(glyph.Cluster) ? ClusterText(shaped, glyph.Cluster, texts, i) : string.Empty;
                writer.Show(glyph, pen, text, glyph.YOffset);
                pen += glyph.XAdvance * scale;
            }

            writer.Flush();
            if (writer.Rise != 0)
            {
                canvas.SetTextRise(0);
            }
        }

        if (marked)
        {
            canvas.EndMarkedContent();
        }

        return canvas;
    }

    // Vertical runs advance down the page: a TJ number there moves the pen down, and a glyph's
    // horizontal offset is the shift of its code's vertical origin.
    private static void ShowVertical(PdfCanvas canvas, PdfEmbeddedFont font, ShapedText shaped, string[] texts, HashSet<int> seen, double scale)
    {
        var codes = new List<byte>(2 * shaped.Count);
        var adjustments = new List<PdfCodeAdjustment>();
        // Both run downwards in thousandths of text space: where the shaper puts the next glyph,
        // and where the font's own displacement leaves the pen.
        double pen = 0;
        double expected = 0;
        for (var i = 0; i < shaped.Count; i++)
        {
            var glyph = shaped[i];
            var text = seen.Add(glyph.Cluster) ? ClusterText(shaped, glyph.Cluster, texts, i) : string.Empty;
            var target = pen - (glyph.YOffset * scale);
            var adjustment = Math.Round(target - expected, 3);
            if (adjustment != 0)
            {
                adjustments.Add(new PdfCodeAdjustment(codes.Count, adjustment));
            }

            var code = font.GetCode(glyph.GlyphId, text, glyph.XOffset);
            codes.Add((byte)(code >> 8));
            codes.Add((byte)code);
            expected = target + font.CodeHeight(glyph.GlyphId);
            // Vertical advances are negative downwards.
            pen -= glyph.YAdvance * scale;
        }

        Flush(canvas, codes, adjustments);
    }

    // One logical line, reordered for display when it needs it.
    // Reading order and draw order are the same for an unbroken left-to-right line.
    private static string LineText(string text)
    {
        // An empty line still yields one character, so later steps never see an empty string.
        if (text.Length == 0)
        {
            return ZeroWidthSpace;
        }
        // A single character reads the same in either order.
        if (text.Length == 1)
        {
            return text;
        }

        // The reversal is by rune, so a surrogate pair stays whole: "abc" becomes "cba".
        var visual = IsRightToLeft(text) ? Reversed(text) : text;

        // A trailing control mark carries no glyph, so keep it off the end; leading whitespace
        // is trimmed as well.
        var end = visual.Length;
        // "end > 1" keeps at least one character even when the whole line is format marks.
        while (end > 1 && char.GetUnicodeCategory(visual[end - 1]) == UnicodeCategory.Format)
        {
            end--;
        }
        var start = 0;
        while (start < end - 1 && char.IsWhiteSpace(visual[start]))
        {
            start++;
        }

        return visual[start..end];
    }

    // Letters and digits in one run cannot be reordered from the codepoint order until the run
    // has been analysed, which is a shaping engine's job. The caller marks the span instead.
    private static bool MixesDirections(string text)
    {
        var right = false;
        var left = false;

        foreach (var rune in text.EnumerateRunes())
        {
            var bidi = UnicodeProperties.GetBidiClass(rune.Value);
            right |= bidi is BidiClass.R or BidiClass.AL;
            // Digits count as left-to-right, so Hebrew followed by digits counts as mixed.
            left |= bidi is BidiClass.L or BidiClass.EN or BidiClass.AN;

            // Stops at the first rune that completes the pair; the rest of the string is not read.
            if (right && left)
            {
                return true;
            }
        }

        return false;
    }

    // By the first character rather than the paragraph direction: the measure has only a line.
    private static bool IsRightToLeft(string text)
    {
        // An unpaired surrogate at the start decodes as U+FFFD, which is not right-to-left.
        Rune.DecodeFromUtf16(text.AsSpan(), out var first, out _);
        var bidi = UnicodeProperties.GetBidiClass(first.Value);
        return bidi is BidiClass.R or BidiClass.AL;
    }

    private static string Reversed(string text)
    {
        var builder = new StringBuilder(text.Length);
        // Enumerating forwards and prepending would copy the string once per rune; collecting
        // first keeps this linear, which matters because it runs once per laid-out line.
        var runes = text.EnumerateRunes().ToArray();
        for (var i = runes.Length - 1; i >= 0; i--)
        {
            builder.Append(runes[i].ToString());
        }
        return builder.ToString();
    }

    /// <summary>
    /// Buffers two-byte glyph codes and their position adjustments for one text-showing operator.
    /// </summary>
    private sealed class GlyphWriter
    {
        private readonly PdfCanvas _canvas;
        private readonly PdfEmbeddedFont _font;
        private readonly ShapedText _shaped;
        private readonly List<byte> _codes = new();
        private readonly List<PdfCodeAdjustment> _adjustments = new();

        public GlyphWriter(PdfCanvas canvas, PdfEmbeddedFont font, ShapedText shaped)
        {
            _canvas = canvas;
            _font = font;
            _shaped = shaped;
        }

        public double Spacing { get; set; }
        /// <summary>
        /// Pen position after the last buffered glyph, in thousandths of text space.
        /// </summary>
        public double Pdf { get; private set; }
        public int Rise { get; private set; }

        public void Show(ShapedGlyph glyph, double glyphPen, string text, int rise)
        {
            if (rise != Rise)
            {
                // Rise applies to a whole operator, so pending glyphs go out under the old rise
                // first.
                Flush();
                Rise = rise;
                // Font units to text space: a rise of 200 in a 1000-unit font at 12 pt is 2.4.
                _canvas.SetTextRise(rise * _canvas.FontSize / _shaped.Font.UnitsPerEm);
            }

            // XOffset is in font units: 50 units at 2048 per em is about 24.414 thousandths.
            var target = glyphPen + (glyph.XOffset * 1000.0 / _shaped.Font.UnitsPerEm);
            // Rounding to three places drops float noise, so a pen already in place adds no
            // adjustment; a pen at 500 with a target of 520 gives -20, a shift to the right.
            var adjustment = Math.Round(Pdf - target, 3);
            if (adjustment != 0)
            {
                // The index counts bytes, so the adjustment lands before this glyph's two bytes.
                _adjustments.Add(new PdfCodeAdjustment(_codes.Count, adjustment));
            }

            var code = _font.GetCode(glyph.GlyphId, text);
            // High byte first.
            _codes.Add((byte)(code >> 8));
            _codes.Add((byte)code);

            // The next glyph is expected at this glyph's target plus its code width and the extra
            // spacing.
            Pdf = target + _font.CodeWidth(glyph.GlyphId) + Spacing;
        }

        public void Flush()
        {
            PdfCanvasFontExtensions.Flush(_canvas, _codes, _adjustments);
        }
    }

    private static void Flush(PdfCanvas canvas, List<byte> codes, List<PdfCodeAdjustment> adjustments)
    {
        if (codes.Count == 0)
        {
            // Nothing buffered means no operator is written.
            return;
        }

        // copy out: the caller keeps these lists
        canvas.ShowEncodedTextWithPositioning(codes.ToArray(), adjustments.ToArray());
        // Cleared only after the copy, so the writer can reuse the same lists.
        codes.Clear();
        adjustments.Clear();
    }

    // The source string of the cluster that begins at an input character: the stored text when
    // there is one, otherwise the single character at the cluster.
    private static string ClusterText(ShapedText shaped, int cluster, string[] texts, int first)
    {
        if (texts[first].Length > 0)
        {
            return texts[first];
        }
        // A cluster at or past the end of the text maps to an empty string.
        return cluster >= shaped.Text.Length ? string.Empty : shaped.Text[cluster..(cluster + 1)];
    }

    private static PdfEmbeddedFont CurrentFont(PdfCanvas canvas)
    {
        // A null font fails this test too; the message tells the two cases apart.
        if (canvas.Font is not PdfEmbeddedFont font)
        {
            throw new InvalidOperationException(canvas.Font is null
                ? "ShowShapedText needs a font; call SetFont() with a PdfEmbeddedFont first."
                : $"ShowShapedText needs a PdfEmbeddedFont, but the current font is {canvas.Font.GetType().Name}.");
        }

        return font;
    }
}
