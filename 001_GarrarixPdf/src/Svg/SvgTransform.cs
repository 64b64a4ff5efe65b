using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

/// <summary>The transform function list a <c>transform</c> attribute grammar names: matrix, translate, scale, rotate, skewX, skewY.</summary>
internal static class SvgTransform
{
    public static PdfMatrix Parse(string? text)
    {
        var result = PdfMatrix.Identity;
        if (string.IsNullOrWhiteSpace(text)) return result;
        var at = 0;
        while (at < text.Length)
        {
            var open = text.IndexOf('(', at);
            // Trailing text without parentheses is ignored. "scale(2) foo" keeps scale(2).
            if (open < 0) break;
            var close = text.IndexOf(')', open);
            if (close < 0) break;
            // Lowercased, so "skewX" and "SKEWX" both match.
            var name = text[at..open].Trim(' ', ',', '\t', '\n', '\r').ToLowerInvariant();
            var numbers = SvgLength.Numbers(text[(open + 1)..close]);
            PdfMatrix? part = name switch
            {
                "matrix" when numbers.Length == 6 => new PdfMatrix(numbers[0], numbers[1], numbers[2], numbers[3], numbers[4], numbers[5]),
                "translate" when numbers.Length is 1 or 2 => PdfMatrix.Translation(numbers[0], numbers.Length == 2 ? numbers[1] : 0),
                "scale" when numbers.Length is 1 or 2 => PdfMatrix.Scaling(numbers[0], numbers.Length == 2 ? numbers[1] : numbers[0]),
                // rotate(angle, cx, cy) rotates about the point: translate, rotate, back.
                "rotate" when numbers.Length == 1 => Rotation(numbers[0]),
                "rotate" when numbers.Length == 3 => PdfMatrix.Translation(-numbers[1], -numbers[2]) * Rotation(numbers[0]) * PdfMatrix.Translation(numbers[1], numbers[2]),
                "skewx" when numbers.Length == 1 => new PdfMatrix(1, 0, Math.Tan(numbers[0] * Math.PI / 180), 1, 0, 0),
                "skewy" when numbers.Length == 1 => new PdfMatrix(1, Math.Tan(numbers[0] * Math.PI / 180), 0, 1, 0, 0),
                _ => null,
            };
            // One malformed function — a bare comma, an empty argument
            // list, an unknown name — poisons the whole attribute: the
            // element lands unscaled, never half-scaled, and never shifted by
            // the functions the grammar admitted before the slip.
            if (part is null) return PdfMatrix.Identity;
            // A later function multiplies in on the left, so it acts on points first.
            // "translate(10,0) scale(2)" sends x = 1 to 12.
            result = part.Value * result;
            at = close + 1;
        }
        // Checked on the product, since each factor can pass alone: scale(1e5) scale(1e5) gives
        // 1e10 and falls back to identity.
        if (!SvgLength.InRange(result.A) || !SvgLength.InRange(result.B)
            || !SvgLength.InRange(result.C) || !SvgLength.InRange(result.D)
            || !SvgLength.InRange(result.E) || !SvgLength.InRange(result.F))
            return PdfMatrix.Identity;
        return result;
    }

    private static PdfMatrix Rotation(double degrees) => PdfMatrix.Rotation(degrees);
}
