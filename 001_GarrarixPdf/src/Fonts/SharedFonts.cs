using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Fonts;

/// <summary>
/// Hands out one embedded font per font, shaper and direction, and starts another once it holds
/// MaxCodes codes.
/// </summary>
internal sealed class SharedFonts
{
    /// <summary>The most glyphs one shared font holds, before a further one is started.</summary>
    internal const int MaxCodes = 60000;

    /// <summary>
    /// Keys compare by reference, so two distinct but equal shapers or fonts get separate shared
    /// fonts.
    /// </summary>
    private readonly Dictionary<(OpenTypeFont, ITextShaper, bool), PdfEmbeddedFont> _current = new(
        KeyComparer.Instance);
    private readonly List<PdfEmbeddedFont> _all = new();

    /// <summary>The PDF name each shared font is numbered under, unique to one writing pass.</summary>
    public PdfName Mark { get; } = PdfName.Of(
        $"AWZ_SharedFont_{System.Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)}");

    public int Count => _all.Count;

    /// <summary>The shared font a document whose text is handled this way uses.</summary>
    public PdfEmbeddedFont Font(OpenTypeFont font, ITextShaper shaper, bool vertical = false)
    {
        var key = (font, shaper, vertical);
        // A full font is only replaced as the current one; it stays in _all, and its number still
        // resolves.
        if (!_current.TryGetValue(key, out var current) || current.CodeCount >= MaxCodes)
        {
            // A GDEF-aware shaper the writer itself constructed has the same answer an OpenType shaper
            // would give, so it is handed to the font as none: what the font's own line handling produces
            // is then what the writer would have, and the two cannot come to disagree about a position the
            // font's codes are drawn at.
            var options = new PdfEmbeddedFontOptions
            {
                Vertical = vertical,
                Shaper = shaper is OpenTypeShaper ? null : shaper,
            };
            // SharedId is one more than the font's index in _all, which Of relies on; checked
            // throws rather than wrapping.
            var created = new PdfEmbeddedFont(font, options)
            {
                SharedId = checked(_all.Count + 1),
                SharedOwner = this
            };
            _current[key] = current = created;
            _all.Add(current);
        }
        return current;
    }

    public bool IsFull(PdfFont font) => font is PdfEmbeddedFont { SharedOwner: { } owner } shared
        && ReferenceEquals(owner, this) && shared.CodeCount >= MaxCodes;

    /// <summary>The shared font a dictionary's reference to one was made under, or null where it wasn't.</summary>
    public PdfEmbeddedFont? Of(PdfDictionary dictionary)
    {
        var mark = dictionary.Get(Mark) as PdfInteger;
        // Only 1 through Count resolves; a missing, non-integer or out-of-range entry gives null.
        return mark is { Value: >= 1 and var number } && number <= _all.Count ? _all[(int)(number - 1)] : null;
    }

    internal IReadOnlyList<PdfEmbeddedFont> All => _all;

    private sealed class KeyComparer : IEqualityComparer<(OpenTypeFont, ITextShaper, bool)>
    {
        public static readonly KeyComparer Instance = new();

        public bool Equals((OpenTypeFont, ITextShaper, bool) x, (OpenTypeFont, ITextShaper, bool) y)
            => ReferenceEquals(x.Item1, y.Item1) && ReferenceEquals(x.Item2, y.Item2) && x.Item3 == y.Item3;

        /// <summary>
        /// Identity hashes, consistent with the reference equality above, even where a type
        /// overrides GetHashCode.
        /// </summary>
        public int GetHashCode((OpenTypeFont, ITextShaper, bool) obj)
            => System.HashCode.Combine(RuntimeHelpers.GetHashCode(obj.Item1),
                RuntimeHelpers.GetHashCode(obj.Item2), obj.Item3);
    }
}
