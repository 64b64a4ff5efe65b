using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
namespace Garrarix.Pdf.Tools;
/// <summary>
/// Represents information about a PDF font resource encountered during analysis.
/// </summary>
public sealed record PdfFontReport
{
    /// <summary>Gets the resource name used by the PDF content stream, such as <c>F1</c>.</summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>Gets the PostScript font name declared by the PDF.</summary>
    public string PostScriptName { get; init; } = string.Empty;
    /// <summary>Gets the PDF subtype, such as <c>Type1</c>, <c>TrueType</c> or <c>Type0</c>.</summary>
    public string Type { get; init; } = string.Empty;
    /// <summary>Gets a value indicating whether font program data is embedded.</summary>
    public bool IsEmbedded { get; init; }
    /// <summary>Gets a value indicating whether the font name indicates a subset prefix.</summary>
    public bool IsSubset { get; init; }
    /// <summary>Gets the encoding or CMap name when present.</summary>
    public string Encoding { get; init; } = string.Empty;
    /// <summary>Gets a value indicating whether a ToUnicode map is present.</summary>
    public bool HasToUnicode { get; init; }
    /// <summary>Gets the one-based pages that reference the font.</summary>
    public IReadOnlyList<int> Pages { get; init; } = Array.Empty<int>();
    /// <summary>Gets the estimated number of rendered glyphs using the font.</summary>
    public int GlyphCount { get; init; }
    /// <summary>Gets the estimated number of text characters using the font.</summary>
    public int CharacterCount { get; init; }
    /// <summary>Gets a value indicating whether the font is referenced by analysed content streams.</summary>
    public bool IsUsed { get; init; }
}
/// <summary>
/// Represents information about an image resource encountered during analysis.
/// </summary>
public sealed record PdfImageReport
{
    /// <summary>Gets the one-based page number where the image is used, or 0 for inline images.</summary>
    public int PageNumber { get; init; }
    /// <summary>Gets the image index within the page or inline-image sequence.</summary>
    public int Index { get; init; }
    /// <summary>Gets the resource name or generated inline identifier.</summary>
    public string Name { get; init; }
    /// <summary>Gets the source image width in pixels.</summary>
    public int Width { get; init; }
    /// <summary>Gets the source image height in pixels.</summary>
    public int Height { get; init; }
    /// <summary>Gets the displayed user-space rectangle.</summary>
    public Garrarix.Pdf.Graphics.PdfRectangle Bounds { get; init; }
    /// <summary>Gets the horizontal source pixels per inch on the PDF page.</summary>
    public double HorizontalPpi { get; init; }
    /// <summary>Gets the vertical source pixels per inch on the PDF page.</summary>
    public double VerticalPpi { get; init; }
    /// <summary>Gets the lower of <see cref="HorizontalPpi"/> and <see cref="VerticalPpi"/>.</summary>
    public double EffectivePpi { get => Math.Min(HorizontalPpi, VerticalPpi); }
    /// <summary>Gets the simple PDF color-space name when declared.</summary>
    public string ColorSpace { get; init; } = string.Empty;
    /// <summary>Gets the bits per image component.</summary>
    public int BitsPerComponent { get; init; }
    /// <summary>Gets the PDF stream filters applied to image data.</summary>
    public IReadOnlyList<string> Filters { get; init; } = Array.Empty<string>();
    /// <summary>Gets the compressed encoded image stream length in bytes.</summary>
    public long StoredBytes { get; init; }
    /// <summary>Gets a value indicating whether the image has an <c>SMask</c>.</summary>
    public bool HasSoftMask { get; init; }
    /// <summary>Gets a value indicating whether the image has a stencil <c>Mask</c>.</summary>
    public bool HasMask { get; init; }
    /// <summary>Gets a value indicating whether the XObject is an image mask.</summary>
    public bool IsImageMask { get; init; }
    /// <summary>Gets a value indicating whether the image appears as an inline image.</summary>
    public bool IsInline { get; init; }
    /// <summary>Gets a value indicating whether the image is flagged as low resolution.</summary>
    public bool IsLowResolution { get; init; }
}
/// <summary>
/// Represents color and transparency information found during PDF analysis.
/// </summary>
public sealed record PdfColorReport
{
    /// <summary>Gets the distinct color-space names encountered.</summary>
    public IReadOnlyList<string> ColorSpaces { get; init; } = Array.Empty<string>();
    /// <summary>Gets the distinct spot-color names encountered.</summary>
    public IReadOnlyList<string> SpotColors { get; init; } = Array.Empty<string>();
    /// <summary>Gets the embedded and referenced ICC profiles.</summary>
    public IReadOnlyList<PdfIccProfileInfo> IccProfiles { get; init; } = Array.Empty<PdfIccProfileInfo>();
    /// <summary>Gets the document output intents.</summary>
    public IReadOnlyList<PdfOutputIntentInfo> OutputIntents { get; init; } = Array.Empty<PdfOutputIntentInfo>();
    /// <summary>Gets a value indicating whether graphics states declare non-normal blend modes or non-full alpha.</summary>
    public bool UsesTransparency { get; init; }
    /// <summary>Gets the distinct graphics-state blend modes.</summary>
    public IReadOnlyList<string> BlendModes { get; init; } = Array.Empty<string>();
    /// <summary>Gets a value indicating whether stroke, fill, or non-stroke overprinting is enabled.</summary>
    public bool UsesOverprint { get; init; }
    /// <summary>Gets a value indicating whether overprint mode 1 is declared.</summary>
    public bool UsesOverprintMode1 { get; init; }
}
