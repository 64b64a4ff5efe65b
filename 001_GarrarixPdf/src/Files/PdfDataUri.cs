namespace Garrarix.Pdf.Files;

using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// A decoded <c>data:</c> URI: the media type it declared and its decoded payload.
/// </summary>
/// <remarks>
/// <para>
/// A data URI carries the resource in the reference itself, so it is parsed once, here,
/// into bytes, rather than handed around as a string that every consumer must understand.
/// </para>
/// <para>
/// RFC 2397 gives the grammar: a header of a media type and optional parameters, a comma,
/// then the payload. The header's base64 spelling is one parameter among any number, so
/// <c>data:text/css;charset=utf-8;base64,…</c> is legal. The payload is either percent
/// encoded text or base64, which is used when the header asks for it.
/// </para>
/// </remarks>
public sealed class PdfDataUri
{
    /// <summary>
    /// The default limit on the decoded size: sixteen megabytes.
    /// </summary>
    public const long DefaultMaxBytes = 16L * 1024 * 1024;

    /// <summary>
    /// Instances come only from TryParse, so every field holds a value that passed its checks.
    /// </summary>
    private PdfDataUri(string mediaType, string? charset, bool isBase64, byte[] data)
    {
        MediaType = mediaType;
        Charset = charset;
        IsBase64 = isBase64;
        Data = data;
    }

    /// <summary>
    /// The declared type, lower-cased. It says nothing about the payload's content;
    /// <c>data:text/html;base64,AAAA</c> decodes to three zero bytes.
    /// </summary>
    public string MediaType { get; }

    /// <summary>
    /// The declared charset, lower-cased, when the header carried one.
    /// </summary>
    public string? Charset { get; }

    /// <summary>
    /// Whether the payload was base64 in the URI, rather than text to be decoded as
    /// UTF-8. Says nothing about what the payload holds.
    /// </summary>
    public bool IsBase64 { get; }

    /// <summary>
    /// The payload, decoded.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>
    /// Parses a data URI.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="uri"/> is <see langword="null"/>.
    /// </exception>
    /// <exception cref="FormatException">
    /// The URI is not a valid data URI, or decodes to more than
    /// <paramref name="maxBytes"/> bytes.
    /// </exception>
    public static PdfDataUri Parse(string uri, long maxBytes = DefaultMaxBytes)
    {
        if (!TryParse(uri, maxBytes, out var result, out var problem))
        {
            throw new FormatException(problem);
        }

        return result;
    }

    /// <summary>
    /// Parses a data URI without throwing. When it fails, <paramref name="error"/> says why.
    /// </summary>
    public static bool TryParse(
        string uri,
        long maxBytes,
        [NotNullWhen(true)] out PdfDataUri? result,
        [NotNullWhen(false)] out string? error)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // A negative limit is a caller error, not a parse failure.
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);

        result = null;

        // Surrounding whitespace is dropped before the scheme check.
        var span = uri.AsSpan().Trim();

        // The scheme is case-insensitive: "DATA:" is accepted.
        if (!span.StartsWith("data:".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            error = "A data URI starts with 'data:'.";
            return false;
        }

        // Drops the five characters of "data:".
        span = span[5..];

        // The first comma ends the header; any later commas belong to the payload.
        var comma = span.IndexOf(',');

        if (comma < 0)
        {
            error = "A data URI needs a comma between its header and its data, as in "
                + "data:image/png;base64,iVBORw0KGgo….";
            return false;
        }

        var header = span[..comma];
        var payload = span[(comma + 1)..];

        // Without a type in the header, the media type is text/plain.
        var mediaType = "text/plain";
        string? charset = null;
        var base64 = false;
        var first = true;

        // The first segment is always the media type, even when it is empty, as in
        // "data:;base64,".
        foreach (var parameter in header.Split(';'))
        {
            var value = header[parameter].Trim();

            if (first)
            {
                first = false;

                if (value.Length > 0)
                {
                    if (!IsMediaType(value))
                    {
                        error = $"'{value}' is not a media type such as image/png or text/css.";
                        return false;
                    }

                    mediaType = value.ToString().ToLowerInvariant();
                }

                continue;
            }

            // Parameters may come in any order. When charset is repeated, the last one wins.
            if (value.Equals("base64".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                base64 = true;
            }
            else if (value.Equals("utf8".AsSpan(), StringComparison.OrdinalIgnoreCase)
                || value.Equals("utf-8".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                // A bare utf8 parameter is taken as the charset.
                charset = "utf-8";
            }
            else if (value.StartsWith("charset=".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                // Quotes are dropped: charset="UTF-8" gives utf-8.
                charset = value[8..].Trim().Trim('"')
                    .ToString().ToLowerInvariant();
            }

            // Other parameters are ignored.
        }

        var data = base64
            ? DecodeBase64(payload, maxBytes, out error)
            : DecodeText(payload, maxBytes, out error);

        if (data is null)
        {
            // A fallback in case a decoder fails without a message.
            error ??= "The data URI could not be decoded.";
            return false;
        }

        result = new PdfDataUri(mediaType, charset, base64, data);
        error = null;
        return true;
    }

    /// <summary>
    /// Encodes content as a base64 data URI.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="mediaType"/> is not a media type.
    /// </exception>
    public static string FromBytes(ReadOnlySpan<byte> data, string mediaType)
    {
        CheckMediaType(mediaType);

        // No line breaks are inserted into the base64.
        return "data:" + mediaType + ";base64,"
            + Convert.ToBase64String(data, Base64FormattingOptions.None);
    }

    /// <summary>
    /// Encodes text as a data URI with percent encoded UTF-8. ASCII characters that need
    /// no escaping are kept as they are, so the result stays readable.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="mediaType"/> is not a media type.
    /// </exception>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="text"/> is <see langword="null"/>.
    /// </exception>
    public static string FromText(string text, string mediaType)
    {
        ArgumentNullException.ThrowIfNull(text);
        CheckMediaType(mediaType);

        var result = new StringBuilder(text.Length + mediaType.Length + 32)
            .Append("data:").Append(mediaType).Append(";charset=utf-8,");

        Span<byte> utf8 = stackalloc byte[4];
        var offset = 0;

        foreach (var rune in text.EnumerateRunes())
        {
            // True for the first and the last rune. In "a b ", only the final space is escaped;
            // the inner one is kept.
            var atEdge = offset == 0 || offset + rune.Utf16SequenceLength == text.Length;
            offset += rune.Utf16SequenceLength;

            // A leading or trailing space is escaped: several readers trim the payload.
            if (rune.Value < 128 && IsSafe((char)rune.Value) && !(atEdge && rune.Value == ' '))
            {
                result.Append((char)rune.Value);
                continue;
            }

            // An unsafe or non-ASCII rune is written as escaped UTF-8 bytes: é becomes %C3%A9. An
            // unpaired surrogate reaches here as U+FFFD.
            var length = rune.EncodeToUtf8(utf8);

            for (var i = 0; i < length; i++)
            {
                result.Append('%').Append(utf8[i].ToString("X2", CultureInfo.InvariantCulture));
            }
        }

        return result.ToString();
    }

    // The ASCII printables that a data URI carries unescaped: everything except the
    // characters a URI reserves for its own use or treats as unsafe.
    private static bool IsSafe(char c) =>
        c >= ' ' && c < 127 && c is not ('"' or '%' or '&' or '<' or '>' or '#' or '\\'
            or '{' or '}');

    private static void CheckMediaType(string mediaType)
    {
        ArgumentException.ThrowIfNullOrEmpty(mediaType);

        if (!IsMediaType(mediaType.AsSpan()))
        {
            throw new ArgumentException(
                "'" + mediaType + "' is not a media type such as image/png or text/css.",
                nameof(mediaType));
        }
    }

    private static bool IsMediaType(ReadOnlySpan<char> value)
    {
        var slash = value.IndexOf('/');

        // The slash may be neither first nor last. A second slash fails IsToken: "image/svg+xml"
        // passes, "image/" does not.
        return slash > 0 && slash < value.Length - 1
            && IsToken(value[..slash]) && IsToken(value[(slash + 1)..]);
    }

    // The characters RFC 6838 allows in a media type's names.
    private static bool IsToken(ReadOnlySpan<char> value)
    {
        foreach (var c in value)
        {
            if (!char.IsAsciiLetterOrDigit(c)
                && c is not ('!' or '#' or '$' or '&' or '+' or '-' or '.' or '^' or '_'))
            {
                return false;
            }
        }

        return true;
    }

    private static byte[]? DecodeBase64(ReadOnlySpan<char> payload, long maxBytes, out string? error)
    {
        // Percent encoding is undone first; some writers escape '+', '/' and '='.
        if (payload.IndexOf('%') >= 0)
        {
            // No character yields more than three bytes, so this limit never trips. The real size
            // check is made on the decoded base64 below.
            var unencoded = DecodeText(payload, (payload.Length * 3L) + 3, out error);

            if (unencoded is null)
            {
                return null;
            }

            // Non-ASCII bytes become '?', which then fails base64 validation.
            payload = Encoding.ASCII.GetString(unencoded).AsSpan();
        }

        // The extra three leave room for padding. The rented array may be larger; only the first
        // count characters are used.
        var cleaned = ArrayPool<char>.Shared.Rent(payload.Length + 3);

        try
        {
            var count = 0;

            // Whitespace that wraps the data is dropped.
            foreach (var c in payload)
            {
                if (c is not ('\t' or '\n' or '\r' or '\f' or ' '))
                {
                    cleaned[count++] = c;
                }
            }

            // A remainder of 2 or 3 is padded with "==" or "=": "QQ" becomes "QQ==". A remainder
            // of 1 is never valid base64.
            while (count % 4 != 0)
            {
                if (count % 4 == 1)
                {
                    error = "The base64 data has a wrong length; it may be cut off.";
                    return null;
                }

                cleaned[count++] = '=';
            }

            // The size follows from the length and the padding: "QUJD" gives 3 and "QQ==" gives 1.
            // It is checked before anything is allocated.
            var declared = (count / 4L * 3) - (count > 0 && cleaned[count - 1] == '=' ? 1 : 0)
                - (count > 1 && cleaned[count - 2] == '=' ? 1 : 0);

            if (declared > maxBytes)
            {
                error = $"The data URI decodes to {declared} bytes, more than the limit of "
                    + maxBytes + ".";
                return null;
            }

            // Sized as if there were no padding; trimmed to what was written below.
            var data = new byte[count / 4 * 3];

            // This rejects characters outside the alphabet and '=' anywhere but the end.
            if (!Convert.TryFromBase64Chars(cleaned.AsSpan(0, count), data, out var written))
            {
                error = "The data is not valid base64: it may only hold A–Z, a–z, 0–9, "
                    + "'+', '/' and '=' at the end.";
                return null;
            }

            error = null;

            return written == data.Length ? data : data[..written];
        }
        finally
        {
            ArrayPool<char>.Shared.Return(cleaned);
        }
    }

    private static byte[]? DecodeText(ReadOnlySpan<char> payload, long maxBytes, out string? error)
    {
        // The starting capacity is capped at 64 KiB; the stream grows past it as needed.
        using var bytes = new MemoryStream(System.Math.Min(payload.Length, 64 * 1024));

        Span<byte> utf8 = stackalloc byte[4];

        for (var i = 0; i < payload.Length; i++)
        {
            var c = payload[i];

            if (c == '%')
            {
                // A '%' in one of the last two positions, as in "%4", is rejected.
                if (i + 2 >= payload.Length
                    || !char.IsAsciiHexDigit(payload[i + 1])
                    || !char.IsAsciiHexDigit(payload[i + 2]))
                {
                    error = $"The '%' at position {i} is not followed by two hexadecimal "
                        + "digits; write a literal '%' as %25.";
                    return null;
                }

                // Escapes yield raw bytes, so the result need not be valid UTF-8.
                bytes.WriteByte((byte)((HexValue(payload[i + 1]) << 4) | HexValue(payload[i + 2])));
                i += 2;
                continue;
            }

            if (c < 128)
            {
                bytes.WriteByte((byte)c);
            }
            else
            {
                // An unpaired surrogate cannot be written as UTF-8.
                if (Rune.DecodeFromUtf16(payload[i..], out var rune, out _) != OperationStatus.Done)
                {
                    error = $"The text at position {i} is not valid Unicode.";
                    return null;
                }

                bytes.Write(utf8[..rune.EncodeToUtf8(utf8)]);

                // The low surrogate of a pair is skipped.
                i += rune.Utf16SequenceLength - 1;
            }

            // Checked after every character, so an oversized payload stops early. Exactly maxBytes
            // bytes is allowed.
            if (bytes.Length > maxBytes)
            {
                error = $"The data URI decodes to more than the limit of {maxBytes} bytes.";
                return null;
            }
        }

        error = null;

        return bytes.ToArray();
    }

    // The caller has checked that c is a hexadecimal digit.
    private static int HexValue(char c) => c <= '9'
        ? c - '0' : (c | 32) - 'a' + 10;
}
