using System.Buffers;
using System.IO.Compression;
using System.Text;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Writing;

/// <summary>
/// Adds drawing to a page whose content stream already exists. Reusing the page's original
/// stream keeps the change local: its own filters, resources and references stay untouched,
/// where creating a separate stream would have to be decoded and recoded wholesale. The
/// original is wrapped in a balanced state, so whatever graphics state it leaves behind
/// cannot reach the drawing that follows it.
/// </summary>
internal static class ContentOverlay
{
    /// <summary>
    /// Appends drawing after the page's existing content so it draws on top, replacing Contents
    /// with a new array that reuses the original entries.
    /// </summary>
    public static void AppendOnTop(
        PdfDictionary page,
        byte[] drawing,
        Func<PdfObject, PdfObject> resolve,
        Func<PdfObject, PdfReference> add,
        bool compress = true)
    {
        var items = ContentItems(page, resolve);
        // With nothing to protect, the drawing becomes the only content and needs no wrapping.
        if (items.Count == 0)
        {
            page[PdfName.Contents] = new PdfArray { add(Stream(drawing, compress)) };
            return;
        }

        var balance = new Balance();
        foreach (var item in items)
        {
            // Streams in a content array run as one sequence, so the balance carries from each
            // item into the next.
            Scan(Decode(resolve(item)), ref balance);
        }
        // The prefix must outnumber the deepest excess Q. A balanced original gives Lowest 0 and
        // prefix 1. One that ends after two extra Q gives Lowest -2 and prefix 3, which leaves
        // depth 1.
        var prefix = 1 - balance.Lowest;
        var sequence = new PdfArray
        {
            add(Stream(Encoding.ASCII.GetBytes(Repeat("q\n", prefix)), compress))
        };
        foreach (var item in items)
        {
            sequence.Add(item);
        }
        // Counting the prefix makes the closing Q count undo both the prefix and anything the
        // original left open.
        balance.Depth += prefix;
        sequence.Add(add(Stream(Closed(drawing, balance), compress)));
        page[PdfName.Contents] = sequence;
    }

    public static PdfStream Stream(ReadOnlySpan<byte> data, bool compress) => compress
        ? new PdfStream(
            new PdfDictionary { [PdfName.Filter] = PdfName.FlateDecode },
            RatioCappedDeflate.Compress(
                data, CompressionLevel.Optimal, Parsing.PdfLimits.Default))
        : new PdfStream(new PdfDictionary(), data.ToArray());

    /// <summary>
    /// A content array stands alone; anything else may be a single, possibly referenced
    /// stream. Null entries are legal and execute as nothing.
    /// </summary>
    private static List<PdfObject> ContentItems(
        PdfDictionary page,
        Func<PdfObject, PdfObject> resolve)
    {
        var items = new List<PdfObject>();
        var contents = page[PdfName.Contents];
        switch (resolve(contents))
        {
            case PdfArray array:
                items.AddRange(array);
                break;
            case PdfStream:
                items.Add(contents);
                break;
            default:
                // A reference that resolves to neither an array nor a stream is kept in place. A
                // direct value of another kind is dropped.
                if (contents is PdfReference)
                {
                    items.Add(contents);
                }
                break;
        }
        return items;
    }

    private static byte[] Closed(byte[] drawing, Balance balance)
    {
        var close = new StringBuilder();
        if (balance.InText)
        {
            close.Append("ET\n");
        }
        // q and Q are not allowed inside a text object, so ET comes before the unwind.
        close.Append(Repeat("EMC\n", balance.Marked)).Append(Repeat("Q\n", balance.Depth));
        var tail = Encoding.ASCII.GetBytes(close.ToString());
        var bytes = new byte[tail.Length + drawing.Length];
        ReadOnlySpan<byte> head = tail;
        head.CopyTo(bytes.AsSpan(0, head.Length));
        ReadOnlySpan<byte> body = drawing;
        body.CopyTo(bytes.AsSpan(head.Length, body.Length));
        return bytes;
    }

    private static string Repeat(string value, int count) => count <= 0
        ? string.Empty
        : new StringBuilder(value.Length * count).Insert(0, value, count).ToString();

    private static byte[] Decode(PdfObject value)
    {
        if (value is not PdfStream stream)
        {
            return [];
        }
        try
        {
            return stream.ReadDecoded();
        }
        catch (Exception exception) when (exception is FormatException
            or IOException
            or InvalidDataException
            or NotSupportedException
            or InvalidOperationException)
        {
            // A stream that cannot be decoded is scanned as empty and adds nothing to the balance.
            return [];
        }
    }

    /// <summary>
    /// Tracks only what an unclosed scope can leak into later drawing: graphics-state
    /// nesting, an open text object and marked-content nesting. The scan is lexical and
    /// skips an inline image's raw data; malformed pages may leave a difference, which the
    /// trailing unwind absorbs by restoring the simple state.
    /// </summary>
    private struct Balance
    {
        public int Depth;

        // Tracking digs below the original's own start when it closes more than it opens, so
        // its most negative depth establishes how deep a protecting prefix must reach.
        public int Lowest;
        public bool InText;
        public int Marked;
    }

    private static void Scan(ReadOnlySpan<byte> data, ref Balance balance)
    {
        var lexer = new PdfLexer(data, 0);
        while (lexer.Next() != PdfTokenKind.EndOfInput)
        {
            if (lexer.Kind != PdfTokenKind.Keyword)
            {
                continue;
            }
            var token = lexer.TokenBytes;
            if (token.SequenceEqual("q"u8))
            {
                balance.Depth++;
            }
            else if (token.SequenceEqual("Q"u8))
            {
                balance.Depth--;
                balance.Lowest = Math.Min(balance.Lowest, balance.Depth);
            }
            else if (token.SequenceEqual("BT"u8))
            {
                balance.InText = true;
            }
            else if (token.SequenceEqual("ET"u8))
            {
                balance.InText = false;
            }
            else if (token.SequenceEqual("BMC"u8) || token.SequenceEqual("BDC"u8))
            {
                balance.Marked++;
            }
            else if (token.SequenceEqual("EMC"u8))
            {
                // Clamped so an unmatched EMC never cancels a later opener.
                balance.Marked = Math.Max(0, balance.Marked - 1);
            }
            else if (token.SequenceEqual("ID"u8))
            {
                // Inline image bytes could look like operators, so the lexer resumes after them.
                lexer.Position = SkipInlineImage(data, lexer.Position);
            }
        }
    }

    /// <summary>
    /// Skips past an inline image's data: a whitespace-delimited token "EI" ends it, so a
    /// misread terminator would print the image's remains as content and corrupt the
    /// page. The search caps every read at the data's own bounds.
    /// </summary>
    private static int SkipInlineImage(ReadOnlySpan<byte> data, int start)
    {
        // Starting one past the ID position keeps data[index - 1] in range.
        for (var index = Math.Min(start + 1, data.Length); index + 1 < data.Length; index++)
        {
            if (data[index] != (byte)'E' || data[index + 1] != (byte)'I'
                || !PdfLexer.IsWhitespace(data[index - 1]))
            {
                continue;
            }
            if (index + 2 == data.Length || PdfLexer.IsWhitespace(data[index + 2]))
            {
                return index + 2;
            }
        }
        // With no terminator, the rest of the stream counts as image data.
        return data.Length;
    }
}
