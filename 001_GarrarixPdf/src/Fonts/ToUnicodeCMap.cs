using System.Text;

namespace Garrarix.Pdf.Fonts;

/// <summary>Builds the ToUnicode CMap stream (spec 9.10.3) that makes extracted text copyable: (code-point, UTF-16 text) pairs
/// become bfchar entries.</summary>
internal static class ToUnicodeCMap
{
    // One bfchar entry's destination string is limited to at most 512 bytes, which is 256 UTF-16 code units; longer pair text
    // is cut to that length.
    internal const int MaxDestinationUnits = 256;

    public static byte[] Write(IEnumerable<(int code, string text)> entries, int codeBytes = 2)
    {
        string keyFormat = codeBytes == 1 ? "X2" : "X4";
        // Entries with empty text are dropped. OrderBy is stable, so a code given twice is written
        // twice, in input order.
        var ordered = entries.Where(e => e.text.Length > 0).OrderBy(e => e.code).ToList();
        var sb = new StringBuilder(MaxDestinationUnits + (ordered.Count * 24));
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        sb.Append(codeBytes == 1 ? "1 begincodespacerange\n<00> <FF>\nendcodespacerange\n" : "1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        // A bfchar block may hold at most 100 entries, so 250 entries become blocks of 100, 100
        // and 50.
        for (int i = 0; i < ordered.Count; i += 100)
        {
            int n = Math.Min(100, ordered.Count - i);
            sb.Append(n.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" beginbfchar\n");
            for (int j = i; j < i + n; j++)
            {
                sb.Append('<').Append(ordered[j].code.ToString(keyFormat, System.Globalization.CultureInfo.InvariantCulture)).Append("> <");
                // Clamp the destination to MaxDestinationUnits UTF-16 units, and never split a surrogate pair at the cut: if the
                // kept window ends on a high surrogate, cut before it instead.
                string text = ordered[j].text;
                int take = Math.Min(text.Length, MaxDestinationUnits);
                if (take < text.Length && char.IsHighSurrogate(text[take - 1]))
                {
                    take--;
                }

                foreach (char c in text.AsSpan(0, take))
                {
                    // Each code unit takes four hex digits, so the 256-unit cap gives 1,024
                    // digits, which is the 512-byte limit.
                    sb.Append(((int)c).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
                }

                sb.Append(">\n");
            }

            sb.Append("endbfchar\n");
        }

        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        // ASCII is enough because the stream holds only fixed keywords and hex digits.
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
