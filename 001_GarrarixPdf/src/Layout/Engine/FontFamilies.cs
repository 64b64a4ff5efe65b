using System;
using System.Linq;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine
{
    /// <summary>
    /// The standard font faces every PDF viewer carries and that need no embedding -
    /// Helvetica, Times and Courier - by the CSS names the markup uses.
    /// </summary>
    internal static class FontFamilies
    {
        /// <summary>The standard family for a CSS family name; throws for anything the base fonts do not carry.</summary>
        public static FontFamily Parse(string family)
        {
            // Null is refused here rather than failing later inside Unquote.
            ArgumentNullException.ThrowIfNull(family);
            if (!TryParseStandard(family, out var standard))
                throw new ArgumentException(
                    $"The font family '{family}' is not available here. Use one of the standard faces " +
                    "Helvetica, Times or Courier (also as sans-serif, serif or monospace).", nameof(family));
            return standard;
        }

        /// <summary>Whether the family is one of the standard faces, without throwing.</summary>
        public static bool TryParseStandard(string family, out FontFamily standard)
        {
            // Names are unquoted and compared case-insensitively, so "'Times New Roman'" and
            // "TIMES" match. Inner spacing must be exact: "times  new roman" with two spaces does
            // not match.
            switch (Unquote(family).ToLowerInvariant())
            {
                case "helvetica" or "arial" or "sans-serif" or "sans":
                    standard = FontFamily.Helvetica;
                    return true;
                case "times" or "serif" or "times-roman" or "times new roman":
                    standard = FontFamily.Times;
                    return true;
                case "monospace" or "mono" or "courier new" or "courier":
                    standard = FontFamily.Courier;
                    return true;
                default:
                    // On false the out value is still Helvetica; only the return value tells a
                    // match from a miss.
                    standard = FontFamily.Helvetica;
                    return false;
            }
        }

        /// <summary>A family name as CSS writes it: bare, single- or double-quoted; whitespace around it is no part of the name.</summary>
        public static string Unquote(string family)
        {
            var trimmed = family.Trim();
            // Quotes are stripped only when both ends carry the same one: "\"Arial\"" gives Arial,
            // but "'Arial\"" stays as written. A lone quote character is kept. Spaces inside the
            // quotes are trimmed as well.
            return trimmed.Length >= 2 && trimmed[0] == trimmed[^1] && trimmed[0] is '"' or '\''
                ? trimmed[1..^1].Trim()
                : trimmed;
        }

        /// <summary>
        /// A comma-separated fallback list ("'Cormorant', 'Times New Roman', serif"). The first
        /// standard family in the list is the fallback (Helvetica when there is none); when any
        /// name in the list is not a standard face, the whole list of names comes back as well.
        /// </summary>
        public static (FontFamily, string Embedded) ParseList(string families)
        {
            ArgumentNullException.ThrowIfNull(families);
            var names = families.Split(',').Select(Unquote).ToArray();
            // A trailing comma, two commas in a row or an empty quoted name such as '' is refused.
            if (names.Any(n => n.Length == 0))
                throw new ArgumentException($"'{families}' has an empty font family name.", nameof(families));
            FontFamily? standard = null;
            var embeddedListed = false;
            foreach (var name in names)
                if (TryParseStandard(name, out var family)) standard ??= family;
                else embeddedListed = true;
            // The names come back unquoted and joined by bare commas, standard ones included:
            // "Cormorant,Times New Roman,serif". The list is null when every name is standard.
            return (standard ?? FontFamily.Helvetica, embeddedListed ? string.Join(',', names) : null);
        }

        /// <summary>
        /// Any family other than Times and Courier gets the Helvetica faces. The slanted Courier
        /// and Helvetica faces are the Oblique ones.
        /// </summary>
        public static PdfStandardFont Face(FontFamily family, bool bold, bool italic) => family switch
        {
            FontFamily.Times => (bold, italic) switch
            {
                (true, true) => PdfStandardFont.TimesBoldItalic,
                (true, false) => PdfStandardFont.TimesBold,
                (false, true) => PdfStandardFont.TimesItalic,
                _ => PdfStandardFont.TimesRoman,
            },
            FontFamily.Courier => (bold, italic) switch
            {
                (true, true) => PdfStandardFont.CourierBoldOblique,
                (true, false) => PdfStandardFont.CourierBold,
                (false, true) => PdfStandardFont.CourierOblique,
                _ => PdfStandardFont.Courier,
            },
            _ => (bold, italic) switch
            {
                (true, true) => PdfStandardFont.HelveticaBoldOblique,
                (true, false) => PdfStandardFont.HelveticaBold,
                (false, true) => PdfStandardFont.HelveticaOblique,
                _ => PdfStandardFont.Helvetica,
            },
        };
    }
}
