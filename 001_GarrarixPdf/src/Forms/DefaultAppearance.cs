using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// The <c>/DA</c> default appearance string parsed to (font resource name,
/// non-negative font size, fill-colour components) and re-serialised as a
/// canonical content fragment.
/// </summary>
/// <remarks>
/// Parsing walks the tokens with a generic operand loop: a name token starts
/// a new operand run, numbers accumulate, and the <c>Tf</c>, <c>g</c>,
/// <c>rg</c> and <c>k</c> operators consume the trailing operands. Colour
/// components are clamped to 0..1. An empty or blank <c>/DA</c> yields
/// <see cref="Default"/>.
/// </remarks>
internal readonly record struct DefaultAppearance(
    string FontName, double FontSize, double[] Color)
{
    /// <summary>Upper bound applied to a parsed <c>Tf</c> size.</summary>
    public const double MaxFontSize = 10000;

    public string FontName { get; init; } = FontName;

    /// <summary>The <c>Tf</c> size; negative sizes parse as 0 (auto-size).</summary>
    public double FontSize { get; init; } = FontSize;

    public double[] Color { get; init; } = Color;

    /// <summary>The neutral default <c>/Helv 0 Tf 0 g</c>.</summary>
    public static DefaultAppearance Default { get; } =
        new("Helv", 0, new double[] { 0 });

    /// <summary>
    /// Parses a <c>/DA</c> string. The last <c>Tf</c> that follows a name and
    /// at least one number sets the font; the last complete colour operator
    /// sets the colour. Unknown operators discard the pending operands.
    /// </summary>
    public static DefaultAppearance Parse(string da)
    {
        // A non-blank string with no valid Tf leaves fontName null. Format writes that as Helv.
        if (string.IsNullOrWhiteSpace(da)) return Default;
        string fontName = null;
        double fontSize = 0;
        double[] color = new double[] { 0 };
        var operands = new List<double>();
        string pendingName = null;
        foreach (string token in da.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // A name drops any numbers before it: "7 /F1 12 Tf" keeps only 12.
            if (token.StartsWith('/'))
            {
                pendingName = DecodeName(token.AsSpan(1));
                operands.Clear();
            }
            else if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                && double.IsFinite(value))
            {
                operands.Add(value);
            }
            else
            {
                switch (token)
                {
                    case "Tf" when pendingName is not null && operands.Count >= 1:
                        fontName = pendingName;
                        // Only the last number counts, so "/F1 3 12 Tf" gives size 12. Negative
                        // sizes become 0 and sizes above 10000 become 10000.
                        double size = operands[^1];
                        fontSize = size >= 0 ? Math.Min(size, MaxFontSize) : 0;
                        break;
                    case "g" when operands.Count >= 1:
                        color = new[] { Math.Clamp(operands[^1], 0, 1) };
                        break;
                    case "rg" when operands.Count >= 3:
                        // Only the last three operands are taken: "0.2 0.3 0.4 0.5 rg" gives [0.3,
                        // 0.4, 0.5]. Each is clamped, so 1.5 becomes 1.
                        color = operands.GetRange(operands.Count - 3, 3).Select(n => Math.Clamp(n, 0, 1)).ToArray();
                        break;
                    case "k" when operands.Count >= 4:
                        color = operands.GetRange(operands.Count - 4, 4).Select(n => Math.Clamp(n, 0, 1)).ToArray();
                        break;
                }
                // Every non-number token clears the operands and the pending name, whether it is a
                // recognised operator, an unknown one, or a Tf or colour operator without enough
                // operands. So "/F1 BT 12 Tf" leaves the font unset.
                operands.Clear();
                pendingName = null;
            }
        }
        return new DefaultAppearance(fontName, fontSize, color);
    }

    /// <summary>
    /// A single-line PDF content fragment, no trailing newline. Operands run
    /// through <see cref="FormCos.Format"/>. The colour operator is chosen by
    /// component count: three → <c>rg</c>, four → <c>k</c>, otherwise <c>g</c>.
    /// </summary>
    public string Format()
    {
        // Parse only yields 1, 3 or 4 components. Any other length still writes all its components
        // before g.
        string op = Color.Length switch { 3 => "rg", 4 => "k", _ => "g" };
        string ops = string.Join(' ', Color.Select(FormCos.Format));
        var inv = CultureInfo.InvariantCulture;
        return string.Create(inv,
            $"/{EncodeName(FontName ?? "Helv")} {FormCos.Format(FontSize)} Tf {ops} {op}");
    }

    /// <summary>
    /// Decodes the <c>#XX</c> escapes of a name token's body into the
    /// UTF-8 name bytes. Hex digits may be upper- or lowercase; a body
    /// without <c>#</c> returns unchanged.
    /// </summary>
    private static string DecodeName(ReadOnlySpan<char> token)
    {
        if (!token.Contains('#')) return token.ToString();
        var bytes = new List<byte>(token.Length);
        for (int i = 0; i < token.Length; i++)
        {
            // A '#' must be followed by two hex digits. Otherwise it is kept literally, so "A#20B"
            // becomes "A B" but "A#2" stays as is.
            if (token[i] == '#' && i + 2 < token.Length
                && byte.TryParse(token.Slice(i + 1, 2), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out byte esc))
            {
                bytes.Add(esc);
                i += 2;
            }
            else bytes.AddRange(Encoding.UTF8.GetBytes(token.Slice(i, 1).ToString()));
        }
        // Escaped bytes that do not form valid UTF-8 decode to U+FFFD.
        return Encoding.UTF8.GetString([.. bytes]);
    }

    /// <summary>The ContentWriter.Name rule (regular characters are bytes
    /// 0x21–0x7E minus the delimiters # % ( ) / &lt; &gt; [ ] { }) applied to
    /// the font resource name, bytewise over its UTF-8.</summary>
    private static string EncodeName(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (byte b in Encoding.UTF8.GetBytes(name))
        {
            // This is the same regular-character set as ContentWriter.Name, so "My Font" becomes
            // My#20Font in both.
            bool regular = b is > 0x20 and < 0x7F
                && b is not (0x23 or 0x25 or 0x28 or 0x29 or 0x2F or 0x3C or 0x3E
                    or 0x5B or 0x5D or 0x7B or 0x7D);
            if (regular) sb.Append((char)b);
            else sb.Append('#').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
}
