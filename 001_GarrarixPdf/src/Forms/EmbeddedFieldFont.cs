using System.Buffers;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// A field font the library embeds: a placeholder object stands for it in the document until
/// Commit writes the font with the codes used so far.
/// </summary>
internal sealed class EmbeddedFieldFont : IFieldFont
{
    private readonly PdfDocument _document;
    private readonly PdfEmbeddedFont _font;
    private readonly List<PdfReference> _objects = [];
    private PdfReference? _reference;

    // The code count of the font as last written, so Commit skips a write when no code was added.
    private int _writtenCodes = -1;

    public EmbeddedFieldFont(PdfDocument document, PdfEmbeddedFont source)
    {
        _document = document;

        // A copy with the source's options, allowed past the font's embedding restrictions.
        _font = new PdfEmbeddedFont(source.Font, new PdfEmbeddedFontOptions
        {
            Subset = source.Subset,
            Shaper = source.Shaper,
            Shaping = source.ShapingOptions,
            KeepHinting = source.KeepHinting,
            IgnoreEmbeddingRestrictions = true
        });
    }

    public string Name => "VelbevioAppearance";

    public PdfObject FontObject
    {
        get
        {
            // When the placeholder is no longer among the document's objects, a new one is
            // added and the font is written again.
            if (!IsStored)
            {
                // The old objects went with the placeholder. Setting -1 makes the next Commit
                // write even when no code has been added since.
                _objects.Clear();
                _writtenCodes = -1;
                _reference = _document.File.Objects.Add(new PdfDictionary());
            }

            return _reference;
        }
    }

    /// <summary>
    /// Font units become 1000ths: an ascender of 1900 at 2048 units per em gives about 927.7.
    /// </summary>
    public double Ascent => _font.Font.Ascender * 1000d / _font.Font.UnitsPerEm;

    /// <summary>
    /// A positive descender counts as zero, so Descent never lies above the baseline.
    /// </summary>
    public double Descent => Math.Min(_font.Font.Descender, 0) * 1000d / _font.Font.UnitsPerEm;

    private bool IsStored => _reference != null && _document.File.Objects.Contains(_reference.Id.Number);

    public int? FirstMissing(ReadOnlySpan<char> text)
    {
        for (int i = 0; i < text.Length; i += FormCos.CodePointLength(text, i))
        {
            int codePoint = FormCos.CodePointAt(text, i);
            if (codePoint != '\n' && codePoint != '\r' && !_font.Font.HasGlyph(codePoint))
                return codePoint;
        }

        return null;
    }

    public double Measure(ReadOnlySpan<char> text, double size)
    {
        ShapedText shaped = _font.Shaper.Shape(_font.Font, text, _font.ShapingOptions);
        double total = 0;
        for (int i = 0; i < shaped.Count; i++)
            total += _font.Font.GetAdvanceWidth(shaped[i].GlyphId);
        // Advances are in font units: 1200 units at size 12 with 2000 units per em give 7.2.
        return total * size / _font.Font.UnitsPerEm;
    }

    public void WriteText(ContentWriter content, ReadOnlySpan<char> text)
    {
        // Shaped and coded by the embedded font itself.
        ArrayBufferWriter<byte> hex = new(2 * Math.Max(text.Length, 1));
        _font.Encode(text, hex);
        content.Hex(hex.WrittenSpan);
    }

    public bool ShapesText => true;

    /// <summary>
    /// The width of the run as shaped in the given direction, so line wrapping budgets the
    /// width the written run will occupy.
    /// </summary>
    public double MeasureRun(ReadOnlySpan<char> text, double size, bool rightToLeft)
    {
        ShapedText shaped = _font.Shaper.Shape(_font.Font, text, RunOptions(rightToLeft));
        double total = 0;
        for (int i = 0; i < shaped.Count; i++)
            total += _font.Font.GetAdvanceWidth(shaped[i].GlyphId);
        return total * size / _font.Font.UnitsPerEm;
    }

    /// <summary>
    /// Shapes and writes the run, coding each glyph through the font together with the text
    /// of the cluster it was shaped from.
    /// </summary>
    public void WriteRun(ContentWriter content, ReadOnlySpan<char> text, bool rightToLeft)
    {
        ShapedText shaped = _font.Shaper.Shape(_font.Font, text, RunOptions(rightToLeft));
        string[] texts = PdfEmbeddedFont.ClusterTexts(shaped);
        // Two bytes per glyph, high byte first: code 0x0102 writes 01 02.
        byte[] hex = new byte[2 * shaped.Count];
        for (int i = 0; i < shaped.Count; i++)
        {
            int code = _font.GetCode(shaped[i].GlyphId, texts[i]);
            hex[2 * i] = (byte)(code >> 8);
            hex[2 * i + 1] = (byte)code;
        }

        content.Hex(hex);
    }

    private TextShapingOptions RunOptions(bool rightToLeft) =>
        _font.ShapingOptions with { Direction = rightToLeft ? TextDirection.RightToLeft : TextDirection.LeftToRight };

    public void Commit()
    {
        // There is nothing to write when the placeholder has gone, since FontObject adds a new
        // one, or when no code was added since the last write.
        if (!IsStored || _font.CodeCount == _writtenCodes)
            return;

        // The whole font is written again once it carries new codes, and the objects of the
        // previous write are removed so that rewrites do not accumulate in the file.
        PdfIndirectObjects objects = _document.File.Objects;
        foreach (PdfReference reference in _objects)
            objects.Remove(reference.Id.Number);
        _objects.Clear();

        PdfResourceWriter resources = _document.ResourceWriter;
        // Every object this write adds is recorded, so the next Commit can remove it.
        PdfResourceWriter writer = new(value =>
        {
            PdfReference reference = objects.Add(value);
            _objects.Add(reference);
            return reference;
        })
        {
            CompressStreams = resources.CompressStreams,
            CompressionLevel = resources.CompressionLevel
        };
        PdfObject fontObject = _font.CreateObject(writer);

        // Reopened so that later text can add codes to the font.
        _font.Reopen();

        // The font takes the placeholder's object number, so references FontObject handed out now
        // lead to it.
        objects.Set(_reference!.Id.Number, fontObject);
        _writtenCodes = _font.CodeCount;
    }
}
