using System;
using System.Buffers;
using System.Collections.Generic;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>A font usable by the content writer.</summary>
public abstract class PdfFont : PdfResource
{
    /// <summary>Encodes <paramref name="text"/> into this font's single-byte form.</summary>
    public abstract void Encode(ReadOnlySpan<char> text, IBufferWriter<byte> destination);

    /// <summary>
    /// This is protected, so a font exists only as a subclass. Every font is registered as a Font
    /// resource.
    /// </summary>
    protected PdfFont() : base(PdfResourceKind.Font) { }

    /// <summary>Whether the content stream writes this font's show operand as a hex string.</summary>
    /// <remarks>
    /// Per ISO 32000-2 §9.4.3 a string in a content stream may be written in either a
    /// literal or a hexadecimal string. A font built here produces every byte its encoding
    /// names, and two of those are what a literal string has no plain form for: <c>(</c> and
    /// <c>)</c> must be escaped with a backslash, and a carriage return is read as a line
    /// feed. The hexadecimal form carries every code without either.
    /// </remarks>
    protected internal virtual bool UsesHexStrings => false;

    /// <summary>
    /// Encodes <paramref name="text"/> as runs, one per font that writes them; <c>false</c>
    /// when the text is a single run in this font.
    /// </summary>
    internal virtual bool TryEncodeRuns(ReadOnlySpan<char> text, IBufferWriter<byte> destination,
                                        List<FontRun> runs) => false;

    /// <summary>
    /// The outline and advance of the glyph <paramref name="codes"/> start with, and how many
    /// bytes of them it takes.
    /// </summary>
    internal virtual bool TryGetGlyphOutline(ReadOnlySpan<byte> codes, out PdfPath outline, out double width, out int length)
    {
        // By default a font reports no glyph. TryGetGlyphLayers then fails too.
        outline = PdfPath.Empty;
        width = 0;
        length = 0;
        return false;
    }

    /// <summary>
    /// Every layer a glyph is inked in -- the single source the rendering modes AND the
    /// painter draw from.
    /// </summary>
    /// <remarks>
    /// A simple font is exactly one <see cref="GlyphLayer.InTextColor"/> layer; only a
    /// coloured glyph adds layers.
    /// </remarks>
    internal virtual bool TryGetGlyphLayers(ReadOnlySpan<byte> codes, List<GlyphLayer> layers, out double width, out int length)
    {
        // The width and byte length come from the outline call, so a font that overrides only the
        // outline still gets layers.
        if (!TryGetGlyphOutline(codes, out PdfPath outline, out width, out length))
        {
            return false;
        }
        // An empty outline, such as a blank glyph, still succeeds with its advance but adds no
        // layer.
        if (!outline.IsEmpty)
        {
            layers.Add(GlyphLayer.InTextColor(outline));
        }
        return true;
    }

    /// <summary>Whether this font paints its glyphs itself rather than as an outline in the text colour.</summary>
    internal virtual bool PaintsOwnGlyphs => false;

    /// <summary>Whether this font lays its glyphs down a page rather than along one.</summary>
    internal virtual bool IsVerticalWriting => false;

    /// <summary>
    /// The geometry <paramref name="codes"/> paint vertically: the outline, where its origin
    /// sits in glyph space, how far the pen falls to reach the next, and where its ink lies.
    /// </summary>
    internal virtual bool TryGetVerticalGlyph(ReadOnlySpan<byte> codes,
                                              out PdfPath? outline,
                                              out double displacement,
                                              out PdfPoint position,
                                              out PdfRectangle ink,
                                              out int length)
    {
        outline = null;
        displacement = 0;
        position = PdfPoint.Origin;
        ink = default;
        length = 0;
        return false;
    }

    /// <summary>
    /// The characters <paramref name="codes"/> name, or <c>null</c> when the font has no
    /// mapping for them.
    /// </summary>
    internal virtual string? DecodeCodes(ReadOnlySpan<byte> codes) => null;

    /// <summary>The glyph number <paramref name="code"/> reaches, or <c>-1</c>.</summary>
    internal virtual int GlyphIdOf(ReadOnlySpan<byte> code) => -1;

    /// <summary>The advance and ink box of the glyph <paramref name="codes"/> reach, without outlining it.</summary>
    /// <remarks>
    /// The cheap twin of <see cref="TryGetGlyphOutline"/>, for the consumer that has no
    /// use for the outline: measuring.
    /// </remarks>
    internal virtual bool TryGetGlyphMetrics(ReadOnlySpan<byte> codes, out double width, out PdfRectangle ink, out int length)
    {
        width = 0;
        ink = default;
        length = 0;
        return false;
    }

    /// <summary>
    /// The width in points of <paramref name="text"/> at <paramref name="size"/>; half the
    /// size per character when a glyph has no metrics.
    /// </summary>
    internal double MeasureWidth(string text, double size)
    {
        // ArrayBufferWriter throws on a capacity of zero. The floor of 1 lets an empty string
        // through, and it measures as 0.
        var bytes = new ArrayBufferWriter<byte>(Math.Max(text.Length * 2, 1));
        var runs = new List<FontRun>(1);
        // A font that does not split text into runs becomes one run covering all the bytes it
        // encoded.
        if (!TryEncodeRuns(text, bytes, runs))
        {
            Encode(text, bytes);
            runs.Add(new FontRun(this, bytes.WrittenCount));
        }
        double total = 0;
        int offset = 0;
        foreach (var (font, length) in runs)
        {
            // Runs are read back in order, so their lengths must add up to the bytes written.
            ReadOnlySpan<byte> codes = bytes.WrittenSpan.Slice(offset, length);
            offset += length;
            for (int i = 0; i < codes.Length;)
            {
                // A glyph length of zero or less would keep i from advancing and loop forever, so
                // it falls back like a missing glyph.
                if (!font.TryGetGlyphMetrics(codes[i..], out double width, out PdfRectangle _, out int glyphLength) || glyphLength <= 0)
                {
                    // The estimate covers the whole text and discards the partial total. For
                    // example, 10 characters at 12 pt give 60 pt.
                    return text.Length * size * 0.5; // a glyph without metrics
                }
                total += width;
                i += glyphLength;
            }
        }
        // Advances are in thousandths of the font size. For example, a total of 2500 at size 12
        // gives 30 pt.
        return total / 1000d * size;
    }

    /// <summary>One sub-encoding and how many of the encoded bytes it produced.</summary>
    internal readonly record struct FontRun(PdfFont Font, int Length);

    /// <summary>One tone of a glyph, and whether it takes the text's identity.</summary>
    internal readonly record struct GlyphLayer
    {
        /// <summary>
        /// Paint is not a constructor parameter. It is set only through an initializer, as Painted
        /// does.
        /// </summary>
        public GlyphLayer(PdfPath Outline, double Red, double Green, double Blue, double Opacity, bool UsesTextColor)
        {
            this.Outline = Outline;
            this.Red = Red;
            this.Green = Green;
            this.Blue = Blue;
            this.Opacity = Opacity;
            this.UsesTextColor = UsesTextColor;
        }

        /// <summary>The geometry this tone is drawn through.</summary>
        public PdfPath Outline { get; init; }

        /// <summary>The tone's colour -- ignored when <see cref="UsesTextColor"/> is set.</summary>
        public double Red { get; init; }
        public double Green { get; init; }
        public double Blue { get; init; }

        /// <summary>How opaque the tone sits within the glyph, 0..1.</summary>
        public double Opacity { get; init; }

        /// <summary>
        /// True for the tone that takes the text's colour and pattern, so an outline font's
        /// look is unchanged; false for a layer with a colour of its own.
        /// </summary>
        public bool UsesTextColor { get; init; }

        /// <summary>
        /// A layer PLAYED against the canvas -- a glyph that is a picture, a colour font's
        /// paint graph.
        /// </summary>
        public Action<PdfCanvas>? Paint { get; init; }

        /// <summary>Whether this tone is the flat one, so the common path stays on its own terms.</summary>
        public bool IsPlain => Paint is null && UsesTextColor && Opacity >= 1;

        /// <summary>A tone in the text's own colour -- what every mode but a colour font's has.</summary>
        public static GlyphLayer InTextColor(PdfPath outline, double opacity = 1) => new(outline, 0, 0, 0, opacity, UsesTextColor: true);

        /// <summary>A layer whose ink is a picture, replayed through <paramref name="paint"/>.</summary>
        public static GlyphLayer Painted(Action<PdfCanvas> paint)
            => new(PdfPath.Empty, 0, 0, 0, 1, UsesTextColor: true) { Paint = paint };

        /// <summary>
        /// Paint is left out of the deconstruction, so a painted layer deconstructs like a plain
        /// one.
        /// </summary>
        public void Deconstruct(out PdfPath Outline, out double Red, out double Green, out double Blue, out double Opacity, out bool UsesTextColor)
        {
            Outline = this.Outline;
            Red = this.Red;
            Green = this.Green;
            Blue = this.Blue;
            Opacity = this.Opacity;
            UsesTextColor = this.UsesTextColor;
        }
    }
}
