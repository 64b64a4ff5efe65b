using System.Globalization;
using System.Text;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// A picture available to the user: one embedded in the template or standing beside it
/// in the `assets` folder.
/// </summary>
/// <param name="Name">Display name, caption, or source-derived label.</param>
/// <param name="Source">Template src value or asset-relative path.</param>
/// <param name="Origin">Whether the picture is embedded or read from the defining file's assets folder.</param>
/// <param name="Content">Raw image bytes, null when they must be read from disk on demand.</param>
public sealed record PictureChoice(
    string Name,
    string Source,
    PictureOrigin Origin,
    byte[]? Content)
{
    /// <summary>True when the picture is vector artwork rather than a raster image.</summary>
    public bool IsSvg => Content is { } bytes
        ? ImageImport.LooksLikeSvg(bytes)
        : Name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An embedded picture's source is a whole data URI, so a fixed phrase is shown instead.
    /// </summary>
    public string Detail => Origin == PictureOrigin.AssetsFolder
        ? Source
        : "Embedded in the template";

    public string Tip => Name + " · " + Detail + ". Click to use it.";
}

/// <summary>Where a picture comes from.</summary>
public enum PictureOrigin
{
    /// <summary>Embedded in the template as a `data:` URI.</summary>
    Embedded,

    /// <summary>Beside the template in an `assets` folder.</summary>
    AssetsFolder,
}

/// <summary>A picture's bytes, and whether they are too big to embed.</summary>
/// <param name="Content">Raw image bytes, null when they must be read from disk on demand.</param>
public sealed record PictureBytes(byte[]? Content, bool IsTooLarge = false);

/// <summary>
/// Works out which pictures a template embeds, and narrows a gallery of pictures by search words.
/// </summary>
public static class PictureCatalogue
{
    public const int MaxPictures = 200;
    public const int ThumbnailWidth = 96;

    /// <summary>The `image` elements of a document that embed their picture as a `data:` URI.</summary>
    public static IReadOnlyList<PictureChoice> Embedded(AxtElement? root)
    {
        var pictures = new List<PictureChoice>();
        if (root is null)
        {
            return pictures;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var unnamed = 0;
        foreach (var element in root.Descendants().Where(e => e.LocalName is "image" or "svg"))
        {
            var source = element.GetAttribute("src");
            // Pictures are deduplicated on the full src, so a repeated image appears once, named
            // by its first occurrence.
            if (source is not { Length: > 0 } || !source.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || !seen.Add(source))
            {
                continue;
            }

            // A picture whose payload will not decode is still listed, with null bytes.
            var bytes = DecodeDataUri(source);
            var meta = element.GetAttribute("alt");
            // A picture's name is its caption. A picture without one still gets a usable name,
            // numbered in document order.
            var name = meta is { Length: > 0 }
                ? meta.Trim()
                : "Embedded picture " + (++unnamed).ToString(CultureInfo.InvariantCulture)
                    + FormatSuffix(source);

            pictures.Add(new PictureChoice(name, source, PictureOrigin.Embedded, bytes));
            if (pictures.Count == MaxPictures)
            {
                break;
            }
        }

        return pictures;
    }

    /// <summary>Narrows a gallery to the pictures naming every whitespace-separated word of <paramref name="query"/>.</summary>
    public static IReadOnlyList<PictureChoice> Filter(IReadOnlyList<PictureChoice> pictures, string? query)
    {
        ArgumentNullException.ThrowIfNull(pictures);
        // Words are split on spaces. An empty or blank query returns the gallery unchanged.
        var words = (query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
        {
            return pictures;
        }

        return
        [
            .. pictures.Where(p => words.All(w => p.Name.Contains(w, StringComparison.OrdinalIgnoreCase)
                || p.Origin == PictureOrigin.AssetsFolder && p.Source.Contains(w, StringComparison.OrdinalIgnoreCase))),
        ];
    }

    /// <summary>The bytes of a `data:` image URI, or null when the payload will not decode.</summary>
    public static byte[]? DecodeDataUri(string uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var comma = uri.IndexOf(',', StringComparison.Ordinal);
        if (!uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || comma < 0)
        {
            return null;
        }

        // For "data:image/png;base64,AAAA" the header is "image/png;base64" and the payload is
        // "AAAA".
        var header = uri[5..comma];
        var payload = uri[(comma + 1)..];
        try
        {
            // A payload without ";base64" is percent-decoded and stored as UTF-8 bytes.
            return header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                ? Convert.FromBase64String(payload.Trim())
                : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string FormatSuffix(string src)
    {
        // The media type runs from after "data:" to the first ';' or ','.
        // "data:image/svg+xml;base64,…" gives " (SVG)", and no media type gives no suffix.
        var semi = src.IndexOfAny([';', ','], 5);
        var mediaType = semi > 5 ? src[5..semi] : string.Empty;
        var slash = mediaType.IndexOf('/', StringComparison.Ordinal);
        if (slash < 0)
        {
            return string.Empty;
        }

        var format = mediaType[(slash + 1)..].Replace("+xml", string.Empty, StringComparison.OrdinalIgnoreCase)
            .ToUpperInvariant();
        return format.Length == 0 ? string.Empty : " (" + format + ")";
    }
}
