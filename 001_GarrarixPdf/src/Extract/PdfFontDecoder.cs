using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract;

/// <summary>
/// Decodes the text bytes of a single PDF font and exposes the font metrics.
/// </summary>
/// <remarks>
/// This decodes show-text operand bytes through a loaded font dictionary. It does not interpret PDF
/// content streams and it does not read a document text layer.
/// </remarks>
public sealed class PdfFontDecoder
{
    /// <summary>
    /// The warnings list is the one TextFont.Load filled, so it holds load-time warnings.
    /// </summary>
    private PdfFontDecoder(TextFont font, System.Collections.Generic.IReadOnlyList<string> warnings)
    {
        _font = font;
        Warnings = warnings;
    }

    private readonly TextFont _font;

    /// <summary>Whether the font is a composite Type 0 font.</summary>
    public bool IsComposite => _font.IsComposite;

    /// <summary>The font's metrics and properties as read from the font dictionary.</summary>
    public ExtractedFont Info => _font.Info;

    /// <summary>Non-fatal decode or recoverable font-load warnings.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Warnings { get; }

    /// <summary>Loads a font from its font dictionary.</summary>
    public static PdfFontDecoder Load(PdfDictionary font)
    {
        ArgumentNullException.ThrowIfNull(font);
        System.Collections.Generic.List<string> warnings = [];
        return new PdfFontDecoder(TextFont.Load(font, warnings), warnings);
    }

    /// <summary>Reads the next content-stream string code starting at <paramref name="position"/>.</summary>
    public int ReadCode(System.ReadOnlySpan<byte> bytes, int position, out int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(position);
        // An empty span always throws, since no position can fall inside it.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(position, bytes.Length);
        return _font.ReadCode(bytes, position, out length);
    }

    /// <summary>Maps a decoded content-stream string code to Unicode text.</summary>
    public string? GetText(int code) => _font.GetText(code);

    // The narrow hooks TextLayer uses to run the same font and CMap machinery for embedded
    // document text. They keep TextFont and its CMap types internal.
    internal int ToCid(int code) => _font.ToCid(code);
    /// <summary>
    /// The text given by the font's encoding for the code.
    /// </summary>
    internal string? GetEncodingText(int code) => _font.GetEncodingText(code);
    internal int CodeLength(int code) => _font.CodeLength(code);

    /// <summary>
    /// Each range of codes with the number of bytes its codes take.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<(int Low, int High, int Bytes)> Codespaces =>
        _font.Codespaces;
    internal bool IsVertical => _font.IsVertical;
    internal int GetCid(int code) => _font.GetCid(code);
}
