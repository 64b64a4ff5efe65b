using System.Globalization;
using System.Text;
using System.Xml;

namespace Garrarix.Pdf.Templates.Syntax;

/// <summary>Escaping and validity rules shared by the parser for text and attribute values.</summary>
internal static class AxtEscaping
{
    /// <summary>
    /// The four whitespace characters of XML.
    /// </summary>
    public static bool IsWhitespace(char c) => c is ' ' or '\t' or '\r' or '\n';

    public static bool IsWhitespace(string text)
    {
        foreach (char c in text)
        {
            if (!IsWhitespace(c))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Colons are accepted anywhere here. IsQualifiedName is the stricter check.
    /// </summary>
    public static bool IsNameStart(char c) => c is ':' || XmlConvert.IsStartNCNameChar(c);

    public static bool IsNameChar(char c) => c is ':' || XmlConvert.IsNCNameChar(c);

    /// <summary>
    /// True when <paramref name="name"/> is a QName: an NCName with at most one colon.
    /// </summary>
    public static bool IsQualifiedName(string name)
    {
        // Examples: "a:b" is true; ":b", "a:", "a:b:c" and "a:1" are false.
        int colon = name.IndexOf(':');
        return colon < 0 ||
               colon > 0 && colon < name.Length - 1 &&
               name.IndexOf(':', colon + 1) < 0 &&
               XmlConvert.IsStartNCNameChar(name[colon + 1]);
    }

    /// <summary>Index of the first character that is not allowed in XML, or -1.</summary>
    public static int InvalidCharacter(ReadOnlySpan<char> text)
    {
        int i = 0;
        while (i < text.Length)
        {
            // Everything from ' ' to U+D7FF is allowed, so only characters outside that run need a
            // closer look.
            int run = text[i..].IndexOfAnyExceptInRange(' ', '\uD7FF');
            if (run < 0)
                return -1;

            i += run;
            char c = text[i];
            // Tab, LF, CR, and U+E000 and above except U+FFFE and U+FFFF are allowed.
            if (c is '\t' or '\n' or '\r' or >= '\uE000' and not '\uFFFE' and not '\uFFFF')
            {
                i++;
            }
            else if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                i += 2;
            }
            else
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Throws when a value cannot be stored: a character XML never allows must not appear silently.</summary>
    public static void CheckCharacters(string value, string paramName)
    {
        int at = InvalidCharacter(value.AsSpan());
        if (at >= 0)
            throw new ArgumentException($"The character U+{(int)value[at]:X4} at index {at} is not allowed in XML.", paramName);
    }

    /// <summary>True when <paramref name="name"/> is a valid XML name, which may carry a namespace prefix.</summary>
    public static bool IsName(string name)
    {
        if (name.Length == 0 || !IsNameStart(name[0]) || InvalidCharacter(name.AsSpan()) >= 0)
            return false;

        for (int i = 1; i < name.Length; i++)
        {
            if (!IsNameChar(name[i]))
                return false;
        }

        return true;
    }

    /// <summary>Escapes element character data. Preserves every input character, escaping only what XML reserves.</summary>
    public static string EscapeText(string value)
    {
        // When nothing needs escaping, the same string instance is returned.
        if (value.AsSpan().IndexOfAny("&<>".AsSpan()) < 0)
            return value;

        var result = new StringBuilder(value.Length + 8);
#pragma warning disable S3267
        foreach (char c in value)
        {
            switch (c)
            {
                case '&':
                    result.Append("&amp;");
                    break;
                case '<':
                    result.Append("&lt;");
                    break;
                // '>' is always escaped, so "]]>" never appears literally in text.
                case '>':
                    result.Append("&gt;");
                    break;
                default:
                    result.Append(c);
                    break;
            }
        }
#pragma warning restore S3267

        return result.ToString();
    }

    /// <summary>Escapes an attribute value for quoting with the given quote character.</summary>
    public static string EscapeAttribute(string value, char quote)
    {
        var result = new StringBuilder(value.Length + 8);
#pragma warning disable S3267
        foreach (char c in value)
        {
            switch (c)
            {
                case '&':
                    result.Append("&amp;");
                    break;
                case '<':
                    result.Append("&lt;");
                    break;
                // Only the active quote is escaped. The other quote stays literal.
                case '"' when quote == '"':
                    result.Append("&quot;");
                    break;
                case '\'' when quote == '\'':
                    result.Append("&apos;");
                    break;
                case '\t':
                    result.Append("&#9;");      // tabs and newlines are normalised to spaces on
                    break;                      // parse, so a literal one would not read back.
                case '\n':
                    result.Append("&#10;");
                    break;
                case '\r':
                    result.Append("&#13;");     // a raw carriage return is end-of-line normalised
                    break;                      // away on input, character references are not.
                default:
                    result.Append(c);
                    break;
            }
        }
#pragma warning restore S3267

        return result.ToString();
    }

    /// <summary>Decodes references in raw content. Only whitespace is normalised for attributes.</summary>
    public static string Unescape(string raw, bool attribute)
    {
        if (raw.AsSpan().IndexOfAny("&\r\t\n".AsSpan()) < 0)
            return raw;

        var result = new StringBuilder(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            // CRLF or a lone CR reads as one LF in text and one space in an attribute. For example
            // "a\r\nb" gives "a\nb" or "a b".
            if (c == '\r')
            {
                if (i + 1 < raw.Length && raw[i + 1] == '\n')
                    i++;
                result.Append(attribute ? ' ' : '\n');
            }
            else if (c is '\t' or '\n' && attribute)
            {
                result.Append(' ');
            }
            else if (c == '&' && TryReference(raw, i, out int length, out string value))
            {
                result.Append(value);
                i += length - 1;
            }
            else
            {
                result.Append(c);
            }
        }

        return result.ToString();
    }

    /// <summary>Decodes a reference starting at an ampersand. Unknown references are left untouched.</summary>
    public static bool TryReference(string text, int start, out int length, out string value)
    {
        length = 0;
        value = string.Empty;
        // Only the 40 characters after '&' are searched for ';'. A longer body is not a reference.
        int end = text.IndexOf(';', start + 1, Math.Min(40, text.Length - start - 1));
        if (end < 0)
            return false;

        var body = text.AsSpan(start + 1, end - start - 1);
        // Length runs from '&' through ';', for example 5 for "&amp;". Unescape uses it to skip
        // past the ';'.
        length = end - start + 1;
        switch (body)
        {
            case "lt":
                value = "<";
                return true;
            case "gt":
                value = ">";
                return true;
            case "amp":
                value = "&";
                return true;
            case "quot":
                value = "\"";
                return true;
            case "apos":
                value = "'";
                return true;
        }

        if (body.Length >= 2 && body[0] == '#')
        {
            // Only a lowercase 'x' marks hex, so "&#X41;" fails to parse and is left untouched.
            bool hex = body[1] == 'x';
            var digits = hex ? body[2..] : body[1..];
            // NumberStyles.None rejects signs and spaces. The allowed codes match the XML Char
            // set, so 0 and surrogate codes are rejected and ConvertFromUtf32 cannot throw. Codes
            // above U+FFFF become two chars.
            if (digits.Length > 0 && int.TryParse(digits, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None,
                    CultureInfo.InvariantCulture, out int code) &&
                code is 0x9 or 0xA or 0xD or >= 0x20 and <= 0xD7FF or >= 0xE000 and <= 0xFFFD or >= 0x10000 and <= 0x10FFFF)
            {
                value = char.ConvertFromUtf32(code);
                return true;
            }
        }

        return false;
    }
}
