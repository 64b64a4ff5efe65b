using System;

namespace Garrarix.Pdf.EInvoice;

/// <summary>Media types a data URL may carry; anything else is served as a download.</summary>
internal static class InvoiceViewMime
{
    private static readonly string[] Allowed =
    {
        "application/pdf", "image/png", "image/jpeg", "text/csv",
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        "application/vnd.oasis.opendocument.spreadsheet", "application/xml",
    };

    /// <summary>The type to inline a data URL with; anything unrecognised becomes a generic download.</summary>
    public static string ForDataUrl(string? mimeCode)
    {
        var code = mimeCode?.Trim();
        foreach (var t in Allowed)
            if (string.Equals(code, t, StringComparison.OrdinalIgnoreCase)) return t;
        return "application/octet-stream";
    }

    /// <summary>The embedded type to write, lower-cased.</summary>
    public static string ForEmbeddedFile(string? mimeCode)
    {
        var code = mimeCode?.Trim();
        return code is null || !IsToken(code.AsSpan()) ? "application/octet-stream" : code.ToLowerInvariant();
    }

    /// <summary>RFC 2045/6838: a two-part restricted-name token with nothing empty or suspicious.</summary>
    internal static bool IsToken(ReadOnlySpan<char> code)
    {
        var slash = code.IndexOf('/');
        // slash > 0 rejects an empty type; the subtype check rejects an empty subtype and a second
        // slash, since '/' is not allowed, so "a/b/c" fails.
        return slash > 0 && IsRestrictedName(code[..slash]) && IsRestrictedName(code[(slash + 1)..]);
    }

    internal static bool IsRestrictedName(ReadOnlySpan<char> name)
    {
        // Each part is 1 to 127 characters and starts with a letter or digit.
        if (name.Length > 127 || name.Length == 0 || !char.IsAsciiLetterOrDigit(name[0])) return false;
        foreach (var c in name)
            if (!(char.IsAsciiLetterOrDigit(c) || c is '!' or '#' or '$' or '&' or '+' or '-' or '.' or '^' or '_')) return false;
        return true;
    }
}
