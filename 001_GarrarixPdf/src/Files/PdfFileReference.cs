namespace Garrarix.Pdf.Files;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// What a resource reference holds, told from its text.
/// </summary>
public enum PdfFileReferenceKind
{
    /// <summary>
    /// A path on the local file system.
    /// </summary>
    Path,

    /// <summary>
    /// A <c>data:</c> URI, decoded by <see cref="PdfDataUri"/>.
    /// </summary>
    Data,

    /// <summary>
    /// An <c>http:</c> or <c>https:</c> URL.
    /// </summary>
    Url,

    /// <summary>
    /// A <c>file:</c> URI.
    /// </summary>
    FileUri,

    /// <summary>
    /// Any other scheme, such as <c>mailto:</c> or <c>ftp:</c>.
    /// </summary>
    OtherScheme,
}

/// <summary>
/// A scheme-aware view of a resource reference.
/// </summary>
public static class PdfFileReference
{
    /// <summary>
    /// What the reference says, from its spelling alone.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="reference"/> is <see langword="null"/>.
    /// </exception>
    public static PdfFileReferenceKind KindOf(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        var scheme = SchemeOf(reference);

        // The scheme is matched case-insensitively: "HTTPS:" is a URL.
        return scheme == null ? PdfFileReferenceKind.Path
            : scheme.ToUpperInvariant() switch
            {
                "DATA" => PdfFileReferenceKind.Data,
                "HTTP" or "HTTPS" => PdfFileReferenceKind.Url,
                "FILE" => PdfFileReferenceKind.FileUri,
                _ => PdfFileReferenceKind.OtherScheme,
            };
    }

    /// <summary>
    /// The reference's scheme, in the case it was written in. The caller decides which
    /// spellings count.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> for a path and for anything else that is not a URI: a
    /// scheme is letters, digits, <c>+</c>, <c>-</c> and <c>.</c> followed by
    /// <c>:</c>, and a name may hold a colon anywhere else.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="reference"/> is <see langword="null"/>.
    /// </exception>
    public static string? SchemeOf(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // Only the first colon counts. In "a/b:c" the '/' makes it a name, not a scheme.
        var colon = reference.IndexOf(':', StringComparison.Ordinal);

        // At least two characters: 'C:\report.pdf' is a Windows path, not a scheme.
        if (colon < 2 || !char.IsAsciiLetter(reference[0]))
        {
            return null;
        }

        // Any character outside the scheme set, such as a space in "my file:x", makes this a name.
        for (var i = 1; i < colon; i++)
        {
            var c = reference[i];

            if (!char.IsAsciiLetterOrDigit(c) && c is not ('+' or '-' or '.'))
            {
                return null;
            }
        }

        return reference[..colon];
    }

    /// <summary>
    /// Resolves <paramref name="reference"/> against the base it was found in. Against a
    /// URL base, a path reference is resolved as RFC 3986 describes. Otherwise only a
    /// reference that starts with '.' or '..' is resolved, below the base's root and
    /// folder, and any other reference is returned as it is.
    /// </summary>
    /// <remarks>
    /// Resolution of a path is textual: no file is read and no provider is consulted, so
    /// a reference to a file that does not exist resolves just as well as one to a file
    /// that does. A reference is separated on '/' and on '\' alike, so a base and a
    /// reference may mix them; '.' and '..' are folded away and the resolved path is
    /// joined with '/'.
    /// </remarks>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="reference"/> is <see langword="null"/>.
    /// </exception>
    public static string Resolve(string reference, string? baseReference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // Against a URL base, a path reference is resolved as a relative URL.
        if (
            !string.IsNullOrEmpty(baseReference) &&
            KindOf(baseReference) == PdfFileReferenceKind.Url &&
            KindOf(reference) == PdfFileReferenceKind.Path &&
            Uri.TryCreate(baseReference, UriKind.Absolute, out var resolvedBase) &&
            Uri.TryCreate(resolvedBase, reference.Replace('\\', '/'), out var resolved))
        {
            return resolved.AbsoluteUri;
        }

        // A reference that does not start with '.' or '..' is taken as it is.
        if (!IsRelative(reference))
        {
            // So "images/a.png" comes back unchanged even when there is a base.
            return reference;
        }

        // Without a base, or with a data URI, which is no folder, the reference is only
        // normalized.
        if (string.IsNullOrEmpty(baseReference) || KindOf(baseReference) == PdfFileReferenceKind.Data)
        {
            // "./a/../b" gives "b". A leading ".." that cannot fold is kept: "../x" stays "../x".
            return Normalize(string.Empty, string.Empty, reference);
        }

        var (prefix, rest) = SplitRoot(baseReference);

        // The folder the base sits in, with either separator.
        var slash = rest.LastIndexOfAny(['/', '\\']);
        // The folder keeps its trailing separator: "docs/report.html" gives "docs/".
        var folder = slash < 0 ? string.Empty : rest[..(slash + 1)];

        // For example, base "C:\docs\a.html" and "..\img\b.png" give "C:\img/b.png". The prefix
        // keeps the spelling it was written with.
        return Normalize(prefix, folder, reference);
    }

    // A reference that starts with '.' or '..' is relative to its base's folder.
    private static bool IsRelative(string reference) =>
        reference.StartsWith("./", StringComparison.Ordinal)
        || reference.StartsWith(".\\", StringComparison.Ordinal)
        || reference.StartsWith("../", StringComparison.Ordinal)
        || reference.StartsWith("..\\", StringComparison.Ordinal)
        || reference is "." or "..";

    // Everything that decides how a base is read, kept in one place: a file name may
    // hold a colon, a drive ('C:') is a prefix of its own, and a path's root is the
    // separators that directly lead it.
    private static (string Prefix, string Remainder) SplitRoot(string reference)
    {
        var scheme = SchemeOf(reference);

        if (scheme is not null)
        {
            // The prefix is the scheme with the '//' that follows it, and the third
            // slash of a 'file:///' form.
            var authority = scheme.Length + 1;

            if (reference.AsSpan(authority).StartsWith("//"))
            {
                authority += 2;

                if (authority < reference.Length && reference[authority] == '/')
                {
                    authority++;
                }
            }

            return (reference[..authority], reference[authority..]);
        }

        if (
            reference.Length >= 2 &&
            char.IsAsciiLetter(reference[0]) &&
            reference[1] == ':')
        {
            // "C:\x" gives the prefix "C:\"; "C:x" gives "C:".
            var take = reference.Length > 2 && reference[2] is '/' or '\\' ? 3 : 2;
            return (reference[..take], reference[take..]);
        }

        var index = 0;

        // Every leading separator is root: "//server/share" gives the prefix "//".
        while (index < reference.Length && reference[index] is '/' or '\\')
        {
            index++;
        }

        return (reference[..index], reference[index..]);
    }

    private static string Normalize(string prefix, string folder, string reference)
    {
        var kept = new List<string>();

        foreach (var part in (folder + reference).Split(['/', '\\']))
        {
            // Empty parts are dropped, so doubled separators collapse.
            if (part is "" or ".")
            {
                continue;
            }

            // A ".." with nothing left to fold is kept, even right after a root.
            if (part == ".." && kept.Count > 0 && kept[^1] != "..")
            {
                kept.RemoveAt(kept.Count - 1);
            }
            else
            {
                kept.Add(part);
            }
        }

        // A trailing separator on the reference is kept, unless the result is empty: "./" gives
        // "".
        var trailing = reference.EndsWith('/') || reference.EndsWith('\\')
            ? "/"
            : string.Empty;

        var joined = string.Join('/', kept);

        return prefix + joined + (joined.Length > 0 ? trailing : string.Empty);
    }
}
