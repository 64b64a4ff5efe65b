using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// A token-level scan of content streams for painting operators whose
/// colour is not white: fills, strokes, shadings, and the same inside
/// nested form XObjects. The scan is literal and exhaustive over the
/// tokens it can see.
/// </summary>
internal static class VectorInkScanner
{
    private static readonly PdfName ContentsKey = PdfName.Of("Contents");
    private static readonly PdfName FormSubtype = PdfName.Of("Form");

    /// <summary>Nested form depth the scan will follow.</summary>
    private const int MaxFormDepth = 16;

    /// <summary>Numeric operands remembered per operator; older ones are dropped.</summary>
    private const int MaxOperands = 8;

    /// <summary>Parent links followed when looking up an inherited page attribute.</summary>
    private const int MaxParentDepth = 64;

    public static bool PaintsInk(PdfDictionary page)
    {
        // /Resources may sit on an ancestor page-tree node.
        var resources = Inherited(page, PdfName.Resources) as PdfDictionary;
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var contents = page.Get(ContentsKey);

        // A lone stream or an array of them; any other /Contents, or none, means no ink. Each
        // array stream starts with a fresh colour state, and the first with ink ends the scan.
        return contents switch
        {
            PdfStream stream => Scan(stream.ReadDecoded(), resources, visited, 0),
            PdfArray streams => streams.Select(item => item.Resolve())
                                       .OfType<PdfStream>()
                                       .Any(s => Scan(s.ReadDecoded(), resources, visited, 0)),
            _ => false
        };
    }

    /// <summary>
    /// The tokenised walk. Numeric operands are parsed eagerly into a small
    /// ring; names — colour space names, XObject names — are kept as raw
    /// spans and only materialised as strings when a form must be followed.
    /// </summary>
    internal static bool Scan(ReadOnlySpan<byte> content, PdfDictionary? resources,
        HashSet<PdfDictionary> visited, int depth)
    {
        Span<double> operands = stackalloc double[MaxOperands];
        Span<double> window = stackalloc double[MaxOperands];
        var count = 0;
        // q and Q save and restore the whole colour state, device component counts included.
        var stack = new Stack<(bool, bool, int, int)>();
        // Each flag is true only while that colour is known to be white; false means marks count
        // as ink. A fresh scan, including a nested form's, therefore treats both colours as ink
        // whatever the caller's colours were.
        var state = (nonStroking: false, stroking: false, nonStrokingDevice: 0, strokingDevice: 0);
        var operatorSpan = default(ReadOnlySpan<byte>);

        for (var p = 0; p < content.Length;)
        {
            var c = content[p];
            if (IsWhitespace(c))
            {
                p++;
                continue;
            }

            switch (c)
            {
                case (byte)'%':
                    // Stops on LF or CR, which is then skipped as whitespace. A '%' inside a
                    // string never reaches here because strings are skipped whole.
                    while (p < content.Length && content[p] is not (10 or 13))
                        p++;
                    continue;

                case (byte)'(':
                    p = SkipString(content, p);
                    // A string operand breaks the numeric run: numbers before it are not handed to
                    // the next operator.
                    count = 0;
                    continue;

                // Dictionary delimiters carry nothing; keys inside are read as names and values as
                // numbers, which the following operator consumes.
                case (byte)'<' when p + 1 < content.Length && content[p + 1] == '<':
                    p += 2;
                    continue;

                case (byte)'<':
                    var hex = content[p..].IndexOf((byte)'>');
                    p = hex < 0 ? content.Length : p + hex + 1;
                    count = 0;
                    continue;

                case (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}':
                    p++;
                    continue;

                case (byte)'/':
                    // A name runs to the next non-regular character.
                    var nameStart = ++p;
                    while (p < content.Length && IsRegular(content[p]))
                        p++;
                    // Only the latest name is kept; cs, CS and Do read it as their operand. Names
                    // never enter the numeric ring.
                    operatorSpan = content.Slice(nameStart, p - nameStart);
                    continue;

                default:
                    // One operator token: regular characters to the next delimiter.
                    var tokenStart = p;
                    while (p < content.Length && IsRegular(content[p]))
                        p++;
                    if (p == tokenStart)
                    {
                        p++; // a delimiter the switch has no case for — never stall
                        continue;
                    }
                    ReadOnlySpan<byte> token = content.Slice(tokenStart, p - tokenStart);

                    if (IsNumberStart(token[0]))
                    {
                        // NumberStyles.Float also accepts exponents. A token that fails to parse
                        // is dropped without clearing the operands already held.
                        if (double.TryParse(token, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var number))
                        {
                            operands[count % MaxOperands] = number;
                            // The count stays below twice the ring size, so it still
                            // tells whether the ring has filled.
                            count = count + 1 >= 2 * MaxOperands ? count + 1 - MaxOperands : count + 1;
                        }
                        continue;
                    }

                    // An operator: fill the live operands in order.
                    var live = Math.Min(count, MaxOperands);
                    // Oldest first: after ten numbers count is 10 and live is 8, so slots 2 to 7
                    // then 0 and 1 give numbers three to ten in order.
                    for (var i = 0; i < live; i++)
                        window[i] = operands[(count - live + i) % MaxOperands];
                    var outer = window[..live];
                    // Every operator, recognised or not, consumes the operands before it.
                    count = 0;

                    switch (token.Length)
                    {
                        case 1:
                            switch (token[0])
                            {
                                case (byte)'q':
                                    stack.Push(state);
                                    break;
                                case (byte)'Q':
                                    // An unmatched Q falls back to the initial state, with both
                                    // colours counted as ink.
                                    state = stack.Count > 0 ? stack.Pop() : default;
                                    break;
                                case (byte)'g':
                                    state.nonStroking = IsWhite(outer, 1);
                                    state.nonStrokingDevice = 1;
                                    break;
                                case (byte)'G':
                                    state.stroking = IsWhite(outer, 1);
                                    state.strokingDevice = 1;
                                    break;
                                case (byte)'k':
                                    state.nonStroking = IsWhite(outer, 4);
                                    state.nonStrokingDevice = 4;
                                    break;
                                case (byte)'K':
                                    state.stroking = IsWhite(outer, 4);
                                    state.strokingDevice = 4;
                                    break;
                                case (byte)'f' or (byte)'F':
                                    if (!state.nonStroking)
                                        return true;
                                    break;
                                case (byte)'S' or (byte)'s':
                                    if (!state.stroking)
                                        return true;
                                    break;
                                // Fill and stroke: ink when either colour is not white.
                                case (byte)'B' or (byte)'b':
                                    if (!state.nonStroking || !state.stroking)
                                        return true;
                                    break;
                            }
                            continue;

                        case 2 when token.SequenceEqual("rg"u8):
                            state.nonStroking = IsWhite(outer, 3);
                            state.nonStrokingDevice = 3;
                            continue;
                        case 2 when token.SequenceEqual("RG"u8):
                            state.stroking = IsWhite(outer, 3);
                            state.strokingDevice = 3;
                            continue;
                        case 2 when token.SequenceEqual("cs"u8):
                            // After cs the colour counts as ink until sc or scn sets it. A space
                            // other than the three device ones yields zero components, so its
                            // sc/scn colours always count as ink.
                            state.nonStroking = false;
                            state.nonStrokingDevice = DeviceComponents(operatorSpan);
                            continue;
                        case 2 when token.SequenceEqual("CS"u8):
                            state.stroking = false;
                            state.strokingDevice = DeviceComponents(operatorSpan);
                            continue;
                        case 2 when token.SequenceEqual("sc"u8):
                        case 3 when token.SequenceEqual("scn"u8):
                            state.nonStroking = state.nonStrokingDevice > 0
                                && IsWhite(outer, state.nonStrokingDevice);
                            continue;
                        case 2 when token.SequenceEqual("SC"u8):
                        case 3 when token.SequenceEqual("SCN"u8):
                            state.stroking = state.strokingDevice > 0
                                && IsWhite(outer, state.strokingDevice);
                            continue;
                        case 2 when token.SequenceEqual("f*"u8):
                            if (!state.nonStroking)
                                return true;
                            continue;
                        case 2 when token.SequenceEqual("B*"u8) || token.SequenceEqual("b*"u8):
                            if (!state.nonStroking || !state.stroking)
                                return true;
                            continue;
                        case 2 when token.SequenceEqual("sh"u8):
                            // A shading paints its own colours.
                            return true;
                        case 2 when token.SequenceEqual("BI"u8):
                            // p is just past BI here, so the search for the image data starts
                            // after the operator.
                            p = SkipInlineImage(content, p);
                            continue;
                        case 2 when token.SequenceEqual("Do"u8):
                            // Forms nested deeper than MaxFormDepth are not followed and count as
                            // no ink.
                            if (depth >= MaxFormDepth)
                                continue;
                            // Latin-1 maps each name byte to one char.
                            if (resources?.GetDictionary(PdfName.XObject)
                                    ?.Get(PdfName.Of(System.Text.Encoding.Latin1.GetString(operatorSpan)))
                                          is PdfStream form
                                && FormSubtype.Equals(form.Dictionary.GetName(PdfName.Subtype))
                                && visited.Add(form.Dictionary)
                                && Scan(form.ReadDecoded(),
                                    form.Dictionary.GetDictionary(PdfName.Resources) ?? resources,
                                    visited, depth + 1))
                                return true;
                            continue;

                        default:
                            continue;
                    }
            }
        }

        return false;
    }

    /// <summary>White in a device colour space: every component at full lightness.</summary>
    private static bool IsWhite(ReadOnlySpan<double> args, int components)
    {
        if (args.Length < components)
            return false; // fewer operands than the operator needs: unverifiable, assume ink
        // Gray's lone component is 1 when white, CMYK's are all 0; RGB's all are
        // 1. Tolerant of 8-bit quantisation noise either way.
        var zeroIsWhite = components == 4;
        // Only the trailing operands are compared: with 0.5 1 1 1 before rg, the last three, 1 1
        // 1, are white.
        foreach (var value in args[^components..])
        {
            // CMYK 0 0 0 0.0005 still counts as white; gray 0.998 does not.
            if (zeroIsWhite ? value > 0.001 : value < 0.999)
                return false;
        }
        return true;
    }

    /// <summary>Components a <c>cs</c>/<c>CS</c> device colour space name implies; zero for any other space.</summary>
    private static int DeviceComponents(ReadOnlySpan<byte> name) => name switch
    {
        _ when name.SequenceEqual("DeviceGray"u8) => 1,
        _ when name.SequenceEqual("DeviceRGB"u8) => 3,
        _ when name.SequenceEqual("DeviceCMYK"u8) => 4,
        _ => 0
    };

    /// <summary>Past a literal string's closing bracket, balancing nested brackets.</summary>
    private static int SkipString(ReadOnlySpan<byte> content, int i)
    {
        // Starts on the opening bracket, so depth reaches 1 at once and the matching ')' returns.
        var depth = 0;
        for (; i < content.Length; i++)
        {
            switch (content[i])
            {
                case (byte)'(':
                    depth++;
                    break;
                case (byte)')':
                    if (--depth == 0)
                        return i + 1;
                    break;
                case (byte)'\\':
                    // A backslash takes the next byte with it, so escaped brackets leave the depth
                    // unchanged.
                    i++;
                    break;
            }
        }
        // An unterminated string consumes the rest of the stream.
        return content.Length;
    }

    /// <summary>
    /// Past an inline image: the binary data between its data-introducing
    /// keyword and the keyword that terminates it, which may occur by
    /// coincidence inside the data. The end keyword is the first 'EI'
    /// preceded by whitespace and followed by whitespace or the stream end.
    /// </summary>
    private static int SkipInlineImage(ReadOnlySpan<byte> content, int i)
    {
        var data = content[i..].IndexOf("ID"u8);
        if (data < 0)
            return content.Length; // no data: nothing reliable to skip
        // Data starts three bytes past "ID", the keyword plus one whitespace byte, which also
        // keeps p - 1 inside the span.
        for (var p = i + data + 3; p + 1 < content.Length; p++)
        {
            if (content[p] != 'E' || content[p + 1] != 'I' || !IsWhitespace(content[p - 1]))
                continue;
            // Returns the position just past "EI".
            if (p + 2 == content.Length || IsWhitespace(content[p + 2]))
                return p + 2;
        }
        return content.Length;
    }

    /// <summary>
    /// A key located along the inheritable chain (PDF 32000-1 §7.3.9): the page
    /// itself, then each enclosing /Parent. Bounded, for generators whose Parent
    /// chains loop.
    /// </summary>
    private static PdfObject? Inherited(PdfDictionary page, PdfName key)
    {
        var steps = 0;
        // The first node holding the key wins; a chain longer than MaxParentDepth, or one that
        // loops, ends with null.
        for (PdfDictionary? node = page; node is not null && steps < MaxParentDepth; node = node.GetDictionary(PdfName.Parent), steps++)
        {
            var value = node.Get(key);
            if (value is not null)
                return value;
        }
        return null;
    }

    // A token beginning with one of these is a number; everything else is an
    // operator, a name, or a keyword.
    private static bool IsNumberStart(byte b) => b is (>= (byte)'0' and <= (byte)'9')
        or (byte)'+' or (byte)'-' or (byte)'.';

    // White space per PDF 32000-1 §7.2.2.
    private static bool IsWhitespace(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    private static bool IsRegular(byte b) => !IsWhitespace(b) && b is not (
        (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']'
        or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%');
}
